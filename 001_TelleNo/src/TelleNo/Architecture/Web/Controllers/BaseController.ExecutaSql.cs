/*
 * Holds controller helpers for TripleDES decryption, single-value lookups in SQLite side
 * databases, running a query through one of several database providers into a DataTable, masking
 * secrets in connection strings for logs, and reading and writing INI-style files. The lookup
 * readers (readdicamig, readap, readu, reademp, readub) each build a SELECT, send it to
 * ExecutaSQLDataTable with type "sqlite", and return the first cell of the first row or a fallback
 * value. ExecutaSQLDataTable picks a provider from the normalized type and links the request's
 * abort token to command cancellation. It logs through grava_log and masks connection strings with
 * SanitizarConexaoParaLog, and its errors end as a null result. The INI helpers scan files line by
 * line, matching section and key names without regard to case.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System.DirectoryServices;
using System.Data.Odbc;
using System.Runtime.Loader;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {
        /// <summary>
        /// Returns texto unchanged when IsBase64String rejects it or when both decryption attempts
        /// throw. Otherwise it Base64-decodes the text and decrypts it with TripleDES in ECB mode
        /// with PKCS7 padding. The key is the 16-byte MD5 hash of the ASCII key text, which
        /// TripleDES takes as a two-part key. The plaintext is decoded as ASCII, so any byte above
        /// 127 comes back as '?'.
        /// </summary>
        public string DeCifra(string texto, bool key, string chave="")
        {
            if (!IsBase64String(texto)) return texto;

            string retorno = "";
            retorno = texto;
            try
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                tdes.Padding = PaddingMode.PKCS7;

                // Key precedence: a non-empty chave wins over the key flag, and the flag picks the
                // alternative key over the default.
                string KEY = "<CHAVE_PADRAO>";
                if (key==true) KEY = "<CHAVE_ALTERNATIVA>";
                if (!string.IsNullOrEmpty(chave)) KEY = chave;
                tdes.Key = hashmd5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(KEY));
                tdes.Mode = CipherMode.ECB;

                ICryptoTransform cTransform = tdes.CreateDecryptor();
                byte[] keyArray = Convert.FromBase64String(texto);
                byte[] resultArray = cTransform.TransformFinalBlock(keyArray, 0, keyArray.Length);
                return ASCIIEncoding.ASCII.GetString(resultArray);

            }
            catch (Exception)
            {
                // This second attempt runs only when the first one threw, for example on a padding
                // check that failed. It uses the alternative key unless chave was given, so text
                // encrypted under the alternative key can still be read when key was false.
                try
                {
                    string KEY = "<CHAVE_ALTERNATIVA>";
                    if (!string.IsNullOrEmpty(chave)) KEY = chave;
                    MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                    TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                    tdes.Padding = PaddingMode.PKCS7;

                    tdes.Key = hashmd5.ComputeHash(ASCIIEncoding.ASCII.GetBytes(KEY));
                    tdes.Mode = CipherMode.ECB;

                    ICryptoTransform cTransform = tdes.CreateDecryptor();
                    byte[] keyArray = Convert.FromBase64String(texto);
                    byte[] resultArray = cTransform.TransformFinalBlock(keyArray, 0, keyArray.Length);
                    return ASCIIEncoding.ASCII.GetString(resultArray);
                }
                catch (Exception err)
                {
                    // The message is kept only in a local, so the failure is silent and control
                    // falls through to return the input.
                    string erro = err.Message;
                }
            }
            // Reached only when both attempts failed; retorno still holds the original texto.
            return retorno;
        }
        /// <summary>
        /// Looks up the friendly label for a field in the dicionario table, scoped to module ap and
        /// the company stored in the session. It falls back to the raw field name, so callers
        /// always get something they can display. Single quotes are doubled so each value stays
        /// inside its SQL literal, and a null argument concatenates as an empty string.
        /// </summary>
        public string readdicamig(string campo, string ap)
        {
            string lempresa = Session("lempresa");
            string sqlr = "Select amigavel from dicionario where modulo='" + ap?.Replace("'", "''") + "' and empresa='" + lempresa?.Replace("'", "''") + "' and campo='" + campo?.Replace("'", "''") + "'";
            System.Data.DataTable TDReport = ExecutaSQLDataTable(sqlr, fconexaodic(), "sqlite");
            if (TDReport != null && TDReport.Rows.Count > 0)
            {
                return TDReport.Rows[0][0].ToString();
            }
            else
            {
                return campo;
            }
        }
        /// <summary>
        /// Reads one column, named by campo, from the aplicativos row for module ap. campo goes
        /// into the select list as written, so callers pass a column name and not user text.
        /// Returns "" when no row matches or the query fails.
        /// </summary>
        public string readap(string campo, string ap, string lempresa = "")
        {
            string pduto = Session("lempresa");

            // Only a non-empty lempresa overrides the session company. A null lempresa passes this
            // test too, then concatenates as empty, so the query looks for empresa=''.
            if (lempresa != "")
                pduto = lempresa;

            string sql = "Select " + campo + " from aplicativos where modulo='" + ap?.Replace("'", "''") + "' and empresa='" + pduto?.Replace("'", "''") + "'";
            System.Data.DataTable TDReport = ExecutaSQLDataTable(sql, fconexaoap(), "sqlite");
            if (TDReport != null && TDReport.Rows.Count > 0)
            {
                return TDReport.Rows[0][0].ToString();
            }
            else
                return "";
        }
        /// <summary>
        /// Reads column txt for one user from the usuarios table. The query runs only if User.db
        /// exists under the process's current directory, and "" is returned when the file, the row
        /// or the query is missing.
        /// </summary>
        public string readu(string txt, string login)
        {
            if (System.IO.File.Exists(System.IO.Directory.GetCurrentDirectory() + "/../BIWebIAdb/User.db"))
            {
                string sqlr = "Select " + txt + " from usuarios where usuario='" + login?.Replace("'", "''") + "'";
                System.Data.DataTable TDReport = ExecutaSQLDataTable(sqlr, fconexaou(), "sqlite");
                if (TDReport != null && TDReport.Rows.Count > 0)
                {
                    return TDReport.Rows[0][0].ToString();
                }
                else
                {
                    return "";
                }
            }
            else
                return "";
        }
        // A logo stored as "./x" is shown as "~/x": that names a file under the web root,
        // so look it up there; any other path is checked as given.
        protected bool ArquivoDoSiteExiste(string caminho)
        {
            // The hosting environment is resolved from the request's services. If it is not
            // registered, a "~/" path is checked literally. Example: "~/img/logo.png" with
            // WebRootPath "/app/wwwroot" checks "/app/wwwroot/img/logo.png". A null WebRootPath
            // leaves "img/logo.png", which resolves against the current directory.
            var ambiente = (Microsoft.AspNetCore.Hosting.IWebHostEnvironment)HttpContext.RequestServices.GetService(typeof(Microsoft.AspNetCore.Hosting.IWebHostEnvironment));
            return System.IO.File.Exists(caminho.StartsWith("~/") && ambiente != null ? System.IO.Path.Combine(ambiente.WebRootPath ?? "", caminho.Substring(2)) : caminho);
        }
        /// <summary>
        /// Reads column txt for one company from the empresas table, giving "" when Empresas.db is
        /// absent beside mpathr(), no row matches or the query fails.
        /// </summary>
        public string reademp(string txt, string empresa)
        {
            if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Empresas.db")) return "";

            string sqlr = "Select " + txt + " from empresas where empresa='" + empresa?.Replace("'", "''") + "'";
            System.Data.DataTable TDReport = ExecutaSQLDataTable(sqlr, fconexaoemp(), "sqlite");
            if ((TDReport != null && TDReport.Rows.Count > 0))
            {
                return TDReport.Rows[0][0].ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Treats table db as a key-value store, keyed by login and setting name joined with "_".
        /// Example: login "u1" and txt "tema" look up campo='u1_tema'. SELECT * returns every
        /// column, and the value given back is whichever column comes first in the table, so the
        /// column order of db matters.
        /// </summary>
        public string readub(string txt, string login)
        {
            var fslite = "Data Source =" + mpathr() + "//db/BancoMyBI.db;";

            string sqlr = "Select * from db where campo='" + (login + "_" + txt).Replace("'", "''") + "'";
            System.Data.DataTable TDReport = ExecutaSQLDataTable(sqlr, fslite, "sqlite");
            if (TDReport != null && TDReport.Rows.Count > 0)
            {
                return TDReport.Rows[0][0].ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns a copy of the connection string that can go into log lines, with secret values
        /// replaced by "***". It parses the string with DbConnectionStringBuilder first and falls
        /// back to a regex if parsing fails. The returned text is rebuilt by the builder, so its
        /// spacing and quoting can differ from the input.
        /// </summary>
        public string SanitizarConexaoParaLog(string connectionString)
        {
            // Compares key names after removing every non-alphanumeric character and lowercasing
            // them, so "Access Token", "API_KEY" and "Client-Secret" all count as sensitive.
            bool ChaveSensivel(string chave)
            {
                var nomeNormalizado = System.Text.RegularExpressions.Regex.Replace(chave, "[^a-z0-9]", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).ToLowerInvariant();

                return nomeNormalizado == "password"
                    || nomeNormalizado == "pwd"
                    || nomeNormalizado == "senha"
                    || nomeNormalizado == "token"
                    || nomeNormalizado == "accesstoken"
                    || nomeNormalizado == "apikey"
                    || nomeNormalizado == "secret"
                    || nomeNormalizado == "clientsecret"
                    || nomeNormalizado == "privatekey";
            }

            // A null or blank input returns the marker "<vazia>", so a log line never shows an
            // empty connection part.
            if (string.IsNullOrWhiteSpace(connectionString))
                return "<vazia>";

            try
            {
                var builder = new System.Data.Common.DbConnectionStringBuilder
                {
                    ConnectionString = connectionString
                };
                // Keys are copied to an array first because assigning through the builder while
                // enumerating its live Keys collection would change that collection during the
                // loop.
                foreach (var chave in builder.Keys.Cast<string>().ToArray())
                {

                    if (ChaveSensivel(chave))
                        builder[chave] = "***";
                }

                return builder.ConnectionString;
            }
            catch
            {
                // Used when the builder rejects malformed syntax. The regex masks each value up to
                // the next ';' and rewrites the separator as '='. Example: "Server=x;Pwd = abc;"
                // becomes "Server=x;Pwd=***;". This list allows spaces inside names such as "api
                // key" but has no private-key entry.
                return System.Text.RegularExpressions.Regex.Replace(
                    connectionString,
                    @"(?i)(password|pwd|senha|access\s*token|token|api\s*key|secret|client\s*secret)\s*=\s*([^;]*)",
                    "$1=***");
            }
        }
        /// <summary>
        /// Runs sql through the provider chosen by tipo and returns the first result set. It
        /// returns null on empty input, on a result with no table, on a type that has no working
        /// branch, and on caught errors. When erros is supplied, error text is appended to it. tout
        /// sets the command timeout where a branch uses it, and schemaOnly asks the reader-based
        /// branches for columns without rows. convert == "convert" adds a second log entry through
        /// grava_log_convert.
        /// </summary>
        public DataTable ExecutaSQLDataTable(string sql, string constring, string tipo = "", string dashb = "", string nomedatasource = "", int tout = 0, StringBuilder erros = null, string convert = "", bool schemaOnly = false)
        {
            try
            {
                // A blank query or connection string returns null at once, with no database call
                // and no log entry.
                if (String.IsNullOrEmpty(Strings.Trim(sql))) return null;
                if (string.IsNullOrWhiteSpace(constring)) return null;

                tipo = acha_tipoc(tipo).Trim();
                // Outside a request, HttpContext is null and the token is None, so no cancellation
                // is wired.
                CancellationToken requestCancellation = HttpContext?.RequestAborted ?? CancellationToken.None;

                // Registers a callback that cancels the command when the client aborts the
                // request. It returns a default registration, whose disposal does nothing, when
                // the token can never fire. Exceptions from Cancel are swallowed so they do not
                // surface on the thread that fires the token.
                CancellationTokenRegistration RegisterCancellation(System.Data.Common.DbCommand command)
                {
                    if (!requestCancellation.CanBeCanceled)
                        return default;

                    return requestCancellation.Register(() =>
                    {
                        try
                        {
                            command.Cancel();
                        }
                        catch
                        {
                        }
                    });
                }

                try
                {
                    System.Data.DataTable dataTable = new System.Data.DataTable();


                    // The type is lowercased once here and each branch compares against this
                    // value. Any type no branch names goes to the OleDb path at the end.
                    var ttipo = Strings.LCase(tipo);
                    if (ttipo == "sqlite")
                    {
                        try
                        {
                            using System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(constring);
                            using System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(sql, conn);
                            using System.Data.SQLite.SQLiteDataAdapter da = new System.Data.SQLite.SQLiteDataAdapter(cmd);
                            // The SQLite branch fills a DataSet through an adapter and does not
                            // use tout, schemaOnly or request cancellation. EnforceConstraints is
                            // off so that loaded rows are not checked against keys taken from the
                            // source schema.
                            DataSet ds = new DataSet();
                            ds.EnforceConstraints = false;
                            conn.Open();
                            da.Fill(ds);
                            // Only the first table is returned; results of later statements in the
                            // same sql are dropped. A statement that returns no result set gives
                            // no table, and therefore null.
                            if (ds?.Tables.Count == 0)
                                return null;
                            else
                                return ds.Tables[0];

                        }
                        catch (Exception err)
                        {
                            if (erros != null) erros.Append("erro sqlite: " + err.Message);
                            // The log stores the masked connection string and the SQL. The error
                            // ends here as null, so the outer handlers never see SQLite failures.
                            grava_log("erro datatable-lite", SanitizarConexaoParaLog(constring) + " sql: " + sql + " andam: " + andam, err.Message, 1);
                            if (convert == "convert") grava_log_convert("erro datatable-lite", SanitizarConexaoParaLog(constring) + " sql: " + sql, err.Message, 0);
                            return null;
                        }
                    }
                    else if (ttipo == "sqlclient")
                    {
                        Microsoft.Data.SqlClient.SqlConnection conn = null;
                        Microsoft.Data.SqlClient.SqlCommand command = null;
                        Microsoft.Data.SqlClient.SqlDataReader reader = null;

                        try
                        {
                            conn = new Microsoft.Data.SqlClient.SqlConnection(constring);
                            command = new Microsoft.Data.SqlClient.SqlCommand(sql, conn);
                            // CommandTimeout is in seconds and has a ceiling. Example: tout 0 or
                            // -1 gives 5000, tout 30 gives 30, and tout 9000 is cut to 5000.
                            command.CommandTimeout = tout > 0 ? Math.Min(tout, 5000) : 5000;

                            using CancellationTokenRegistration registration = RegisterCancellation(command);
                            conn.Open();
                            reader = schemaOnly ? command.ExecuteReader(CommandBehavior.SchemaOnly) : command.ExecuteReader();
                            dataTable.Load(reader);
                            // If the client aborted while rows were loading, this throws
                            // OperationCanceledException, so the table is not returned as if it
                            // were complete.
                            requestCancellation.ThrowIfCancellationRequested();
                            return dataTable;
                        }
                        catch (Exception ex)
                        {
                            // Logs only the message, then rethrows to the handler around the
                            // branches. That handler logs again, notifies the user and returns
                            // null.
                            grava_log("Erro: ", ex.Message, "", 0);
                            throw;
                        }
                        finally
                        {
                            // Disposal runs reader first, then command, then connection, whether
                            // the branch succeeded or threw.
                            reader?.Dispose();
                            command?.Dispose();
                            conn?.Dispose();
                        }
                    }
                    else if (ttipo == "oracleclient")
                    {
                        using OracleConnection Conn = new OracleConnection(constring);
                        // The Oracle branch and the MySQL, PostgreSQL, SQL Anywhere and Firebird
                        // branches after it have no handler of their own. Their errors and
                        // cancellations reach the shared catch below.
                        OracleCommand cmdSelect = new OracleCommand(sql, Conn);

                        using CancellationTokenRegistration registration = RegisterCancellation(cmdSelect);
                        // Only a positive tout replaces the provider's default timeout, and unlike
                        // the SQL Server branch it has no upper limit.
                        if (tout > 0) cmdSelect.CommandTimeout = tout;
                        Conn.Open();
                        using OracleDataReader dr = cmdSelect.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default);
                        if (dr != null)
                        {
                            dataTable.Load(dr);
                            requestCancellation.ThrowIfCancellationRequested();
                            dr.Close();
                            Conn.Close();
                            return dataTable;
                        }
                        else
                        {
                            dr.Close();
                            Conn.Close();
                            return null;
                        }
                    }
                    else if (ttipo == "DB2")
                    {
                        return null;
                    }
                    else if (ttipo == "mysqlclient")
                    {
                        using MySql.Data.MySqlClient.MySqlConnection Conn = new MySql.Data.MySqlClient.MySqlConnection(constring);
                        // Same flow as the Oracle branch: optional timeout, open, then a reader
                        // that honors schemaOnly, loaded into the table.
                        MySql.Data.MySqlClient.MySqlCommand cmdSelect = new MySql.Data.MySqlClient.MySqlCommand(sql, Conn);

                        using CancellationTokenRegistration registration = RegisterCancellation(cmdSelect);
                        if (tout > 0) cmdSelect.CommandTimeout = tout;
                        Conn.Open();
                        using MySql.Data.MySqlClient.MySqlDataReader dr = cmdSelect.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default);
                        if (dr != null)
                        {
                            dataTable.Load(dr);
                            requestCancellation.ThrowIfCancellationRequested();
                            dr.Close();
                            Conn.Close();
                            return dataTable;
                        }
                        else
                        {
                            dr.Close();
                            Conn.Close();
                            return null;
                        }
                    }
                    else if (ttipo == "postgreclient")
                    {
                        using Npgsql.NpgsqlConnection Conn = new Npgsql.NpgsqlConnection(constring);
                        // Same flow again, for PostgreSQL through Npgsql.
                        Npgsql.NpgsqlCommand cmdSelect = new Npgsql.NpgsqlCommand(sql, Conn);
                        using CancellationTokenRegistration registration = RegisterCancellation(cmdSelect);
                        if (tout > 0) cmdSelect.CommandTimeout = tout;
                        Conn.Open();
                        using Npgsql.NpgsqlDataReader dr = cmdSelect.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default);
                        if (dr != null)
                        {
                            dataTable.Load(dr);
                            requestCancellation.ThrowIfCancellationRequested();
                            dr.Close();
                            Conn.Close();
                            return dataTable;
                        }
                        else
                        {
                            dr.Close();
                            Conn.Close();
                            return null;
                        }
                    }
                    else if (ttipo == "sybase")
                    {
                        using iAnywhere.Data.SQLAnywhere.SAConnection conn = new iAnywhere.Data.SQLAnywhere.SAConnection(constring);
                        // Same flow, for SQL Anywhere through the iAnywhere provider.
                        iAnywhere.Data.SQLAnywhere.SACommand command = new iAnywhere.Data.SQLAnywhere.SACommand(sql, conn);

                        using CancellationTokenRegistration registration = RegisterCancellation(command);
                        if (tout > 0) command.CommandTimeout = tout;
                        conn.Open();
                        using iAnywhere.Data.SQLAnywhere.SADataReader dr = command.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default);
                        if (dr != null)
                        {
                            dataTable.Load(dr);
                            requestCancellation.ThrowIfCancellationRequested();
                            dr.Close();
                            conn.Close();
                            return dataTable;
                        }
                        else
                        {
                            dr.Close();
                            conn.Close();
                            return null;
                        }
                    }
                    else if (ttipo == "firebirdclient")
                    {
                        using FirebirdSql.Data.FirebirdClient.FbConnection conn = new FirebirdSql.Data.FirebirdClient.FbConnection(constring);
                        // Same flow, for Firebird.
                        FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(sql, conn);

                        using CancellationTokenRegistration registration = RegisterCancellation(cmd);
                        if (tout > 0) cmd.CommandTimeout = tout;
                        conn.Open();
                        using FirebirdSql.Data.FirebirdClient.FbDataReader dr = cmd.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default);
                        if (dr != null)
                        {
                            dataTable.Load(dr);
                            requestCancellation.ThrowIfCancellationRequested();
                            dr.Close();
                            conn.Close();
                            return dataTable;
                        }
                        else
                        {
                            dr.Close();
                            conn.Close();
                            return null;
                        }
                    }
                    else if (ttipo == "odbc")
                    {
                        try
                        {
                            using OdbcConnection cn = new OdbcConnection(constring);
                            using OdbcCommand cmd = new OdbcCommand(sql, cn);
                            using CancellationTokenRegistration registration = RegisterCancellation(cmd);
                            // ODBC ignores tout and schemaOnly. A timeout of 0 means no limit, and
                            // it is set on the adapter's SelectCommand as well as on the command.
                            // The value is then logged.
                            cmd.CommandTimeout = 0;
                            OdbcDataAdapter da = new OdbcDataAdapter(cmd);
                            da.SelectCommand.CommandTimeout = 0;
                            grava_log("timeout", cmd.CommandTimeout.ToString(), "", 1);

                            DataSet dss = new DataSet();
                            dss.EnforceConstraints = false;
                            // The connection is still closed here, so Fill opens it and closes it
                            // again around the read.
                            da.Fill(dss);

                            requestCancellation.ThrowIfCancellationRequested();
                            if (dss != null && dss.Tables.Count > 0)
                                return dss.Tables[0];
                            else return null;
                        }
                        catch (Exception err)
                        {
                            // ODBC errors end here and flow on to the final return null. The
                            // finally block writes a log line on every ODBC call, whether it
                            // succeeded or failed.
                            if (erros != null) erros.Append("erro odbc: " + err.Message);
                            grava_log("Erro odbc", err.Message, "", 1);
                        }
                        finally
                        {
                            grava_log("FINALLY EXECUTADO", "", "", 1);
                        }
                    }
                    else
                    {
                        // Any other type falls back to OleDb, which exists only on Windows. On
                        // other systems the call returns null with no log entry.
                        if (!OperatingSystem.IsWindows())
                        {
                            return null;
                        }

                        try
                        {
                            using System.Data.OleDb.OleDbConnection Conn = new System.Data.OleDb.OleDbConnection(constring);
                            // Every OleDb call is logged with the masked connection string and the
                            // type, before the connection opens.
                            grava_log("executa", "", SanitizarConexaoParaLog(constring) + " tipo: " + tipo, 1);

                            System.Data.OleDb.OleDbCommand cmdSelect = new System.Data.OleDb.OleDbCommand(sql, Conn);

                            using CancellationTokenRegistration registration = RegisterCancellation(cmdSelect);
                            if (tout > 0) cmdSelect.CommandTimeout = tout;
                            Conn.Open();
                            using System.Data.OleDb.OleDbDataReader dr = cmdSelect.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default);
                            if (dr != null)
                            {
                                dataTable.Load(dr);
                                requestCancellation.ThrowIfCancellationRequested();
                                dr.Close();
                                Conn.Close();
                                return dataTable;
                            }
                            else
                            {
                                dr.Close();
                                Conn.Close();
                                return null;
                            }
                        }
                        catch (Exception err)
                        {
                            // Errors end here and reach the return null after the branches.
                            if (erros != null) erros.Append("erro oledb: " + err.Message);

                            grava_log("Erro oledb", err.Message, "", 1);

                        }

                    }
                }
                catch (Exception err)
                {
                    // Catches errors and cancellations from the branches with no catch of their
                    // own, plus the SQL Server rethrow. It notifies the user through msg and
                    // ViewBag.hnotificacao. The erros text includes the full SQL.
                    if (erros != null) erros.Append("erro datatable: " + sql + " / " + err.Message);
                    grava_log("erro ao acessar dados", err.Message, sql, 1);
                    msg("Erro ao acessar banco de dados: " + err.Message, "error");
                    ViewBag.hnotificacao = ("Erro ao executar query: " + err.Message);
                    if (convert == "convert") grava_log_convert("erro datatable-lite", SanitizarConexaoParaLog(constring) + " sql: " + sql, err.Message, 0);

                    return null;
                }
                // Reached after the ODBC or OleDb catch blocks have handled an error.
                return null;
            }
            catch (Exception err)
            {
                // Catches failures before any branch runs, such as an exception from acha_tipoc.
                if (erros != null) erros.Append("erro datatable: " + sql + " / " + err.Message);
                grava_log("erro datatable", sql, err.Message, 1);
                ViewBag.hnotificacao = ("Erro ao executar query: " + err.Message);
                if (convert == "convert") grava_log_convert("erro datatable-lite", SanitizarConexaoParaLog(constring) + " sql: " + sql, err.Message, 0);
                return null;
            }
        }
        /// <summary>
        /// Returns the raw text after the first '=' of searchKey inside [section], matching section
        /// and key without regard to case. Example: with searchKey "host", the line "Host = db1"
        /// under [Banco] returns " db1", leading space kept. It returns "" for a missing file or
        /// key, and null when an error is logged.
        /// </summary>
        public string rreadsha(string iniFile, string section, string searchKey)
        {
            int pos = 0;
            try
            {

                string tformLine;

                string sWorkLine;
                string sResult;
                bool yesCase = false;
                int lenSearchKey = Strings.Len(searchKey);
                int lenSection = Strings.Len(section);
                if (!System.IO.File.Exists(iniFile)) return "";
                // pos only says how far the method got, for the error log: 0 before the file
                // check, 1 once reading starts.
                pos = 1;
                using System.IO.StreamReader sreader = new System.IO.StreamReader(iniFile, System.Text.Encoding.Default);
                while (sreader.Peek() != -1)
                {
                    sWorkLine = (Strings.Trim(sreader.ReadLine()));
                    int k = (Strings.InStr(Strings.LCase(sWorkLine), "="));

                    var mtake = "";
                    if (k > 0)
                        mtake = (Strings.Trim(Strings.Mid(Strings.LCase(sWorkLine), 1, k - 1)));
                    // Only the first len(section)+2 characters are compared, so "[Banco] ; note"
                    // still opens section "banco". A later section header is not taken as a new
                    // start while yesCase is set.
                    if ((Strings.Mid(Strings.LCase(sWorkLine), 1, lenSection + 2) ?? "") == ("[" + Strings.LCase(section) + "]") && yesCase == false)
                    {
                        yesCase = true;
                    }
                    else if (Strings.Mid(Strings.LCase(sWorkLine), 1, 1) == "[" && yesCase == true)
                    {
                        return "";
                    }
                    else if ((Strings.Trim(Strings.LCase(mtake)) ?? "") == (Strings.Trim(Strings.LCase(searchKey)) ?? "") && Strings.Mid(Strings.LCase(sWorkLine), lenSearchKey + 1, 1) != "_" && yesCase == true)
                    {
                        tformLine = Strings.Mid((sWorkLine), k + 1);
                        sreader.Close();
                        return tformLine;
                    }
                    else if (sWorkLine.IndexOf("[") == 1 && sWorkLine.IndexOf("]") > 0 && sWorkLine.IndexOf("_") > 0 && yesCase == true)
                        yesCase = false;
                }
                sreader.Close();
                sResult = "";
                return sResult;
            }
            catch (Exception e)
            {
                grava_log("erro ao ler rread: ", e.Message, "posic: " + pos.ToString(), 0);
                return null;
            }
        }
        /// <summary>
        /// Returns true at the first line whose opening characters read "[section]", compared
        /// without regard to case, as in rreadsha. It returns false for a missing file, for no
        /// match, or when an error has been logged.
        /// </summary>
        public bool checkIfFileHasSection(string iniFile, string section)
        {
            try
            {
                // nesta etapa só valida se existe a section e retorna true ou false
                string sWorkLine;
                bool yesCase = false;
                int lenSection = Strings.Len(section);
                if (!System.IO.File.Exists(iniFile)) return false;
                using System.IO.StreamReader sreader = new System.IO.StreamReader(iniFile, System.Text.Encoding.Default);
                while (sreader.Peek() != -1)
                {
                    sWorkLine = (Strings.Trim(sreader.ReadLine()));
                    int k = (Strings.InStr(Strings.LCase(sWorkLine), "="));
                    var mtake = "";
                    if (k > 0)
                        mtake = (Strings.Trim(Strings.Mid(Strings.LCase(sWorkLine), 1, k - 1)));
                    if ((Strings.Mid(Strings.LCase(sWorkLine), 1, lenSection + 2) ?? "") == ("[" + Strings.LCase(section) + "]") && yesCase == false)
                    {
                        yesCase = true;
                        return true;
                    }

                    else if (sWorkLine.IndexOf("[") == 1 && sWorkLine.IndexOf("]") > 0 && sWorkLine.IndexOf("_") > 0 && yesCase == true)
                        return false;
                }
                sreader.Close();
                return false;
            }
            catch (Exception er)
            {
                grava_log("Erro checkiffile", er.Message, "", 0);
                return false;
            }
        }

        /// <summary>
        /// Sets writeKey to writeValue in iniFile without regard to sections. The file is first
        /// copied to plocal + "/tempsettingsorig_del.ini", then that copy is streamed back into
        /// iniFile. Each line starting with the key (case-insensitive) whose rest, trimmed, begins
        /// with "=" becomes "writeKey = writeValue", so key "port" leaves "portal=1" alone.
        /// Exceptions are swallowed.
        /// </summary>
        public void iniwrite(string iniFile, string writeKey, string writeValue, string plocal)
        {
            try
            {
                string tfile = "/tempsettings_del.ini";
                string tfileorig = "/tempsettingsorig_del.ini";
                int lenkey = Strings.Len(writeKey);
                bool endSection = false;
                string eof = "[eof]";
                var fileOrig = iniFile;
                var filetemp = plocal + tfile;
                var filetempOorig = plocal + tfileorig;
                if (System.IO.File.Exists(filetempOorig))
                    System.IO.File.Delete(filetempOorig);
                if (System.IO.File.Exists(fileOrig))
                    System.IO.File.Copy(fileOrig, filetempOorig, true);

                // Opening the writer truncates iniFile, which is why the copy has to exist first.
                // A file that did not exist is created and gets only the new line.
                System.IO.StreamWriter swriter = new System.IO.StreamWriter(fileOrig);
                string valPut = writeKey + " = " + writeValue;
                bool endWrite = false;
                // verdifica se existe o arquivo de temporario
                if (System.IO.File.Exists(filetempOorig))
                {
                    using System.IO.StreamReader sreader = new System.IO.StreamReader(filetempOorig);
                    while (sreader.Peek() != -1)
                    {
                        string sWorkLine = sreader.ReadLine() ?? "";
                        // A line beginning "[eof]" before the key has been written stops the copy.
                        // That line and everything after it are dropped, and the new value is
                        // appended in their place.
                        if ((Strings.Mid(sWorkLine, 1, 5) ?? "") == (eof ?? ""))
                        {
                            endSection = true;
                        }
                        if ((Strings.Mid(Strings.LCase(sWorkLine), 1, lenkey) ?? "") == (Strings.LCase(writeKey) ?? "") && Strings.Trim(Strings.Mid(sWorkLine, lenkey + 1)).StartsWith("="))
                        {
                            swriter.WriteLine(valPut);
                            endWrite = true;
                        }
                        else if (endSection == true & endWrite == false)
                        {
                            break;
                        }
                        else
                            swriter.WriteLine(sWorkLine);
                    }
                    sreader.Close();

                }
                // If no line matched, the key is appended at the end of the file.
                if (!endWrite)
                {
                    swriter.WriteLine(valPut);
                }

                swriter.Close();
            }
            catch (Exception e)
            {

            }

        }
        /// <summary>
        /// Sends texto to Cifra when Operacao is true and to DeCifra when it is false. The key flag
        /// applies only to decryption, and a non-empty chave overrides the built-in keys in both
        /// directions.
        /// </summary>
        public string clsCrypto(string texto, bool Operacao, bool key = false, string chave = "")
        {
            // Operacao - true:encriptar  false:decriptar
            // key - false:chave padrão   true:chave alternativa
            var retorno = "";
            if (Operacao) // encriptar
            {
                retorno = Cifra(texto, chave);
            }
            else
            {
                retorno = DeCifra(texto, key, chave);
            }
            return retorno;
        }

    }

}
