/*
 * Sets up and upgrades the dashboard's SQLite files under BIWebIAdb and builds their connection
 * strings. It also creates unopened ADO.NET connections and commands for several providers, edits
 * INI-style settings files, tracks logged-in users, and writes notification scripts and raw text
 * to the HTTP response. File locations come from mpathr(), resolved to a BIWebIAdb folder beside
 * the folder it names. oconexao, ocommand and oschema pick a provider from tipo through acha_tipoc
 * and treat a connection string containing ".db" as SQLite; ocommand casts the connection it
 * receives, so that connection must be of the type the matching oconexao branch creates. The
 * user-tracking methods change the shared UsersLogged list under padlock and call ajusta_ativos
 * after a change, while the two database initializers share InicializacaoBancosOpcionaisLock.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic; 
using BIWebIA; 
using RestSharp; 
using System.Text;
using System.Net.Mail;
using System.Data.OleDb;
using System.Data;
using System.IO;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using Hangfire;
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.VisualBasic;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using System.DirectoryServices;
using System.Data.SQLite;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Oracle.ManagedDataAccess.Client;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {
        /// <summary>
        /// Makes sure the autorizados table in the database named by fconexaoup has an empresa
        /// column, rebuilding the table when needed, and returns true only when the column exists
        /// on return. It returns false without changes when the file is missing, the table is
        /// absent, or the column is missing and empresaAutorizados is blank. It also returns false
        /// when any step throws, after logging through grava_log.
        /// </summary>
        private bool GarantirEstruturaAutorizadosDashboardWeb(string empresaAutorizados)
        {
            try
            {
                var connectionString = fconexaoup();
                var builder = new SQLiteConnectionStringBuilder(connectionString);
                // The file is checked first because opening an SQLite connection on a missing path
                // would create a new empty database instead of reporting that it is absent.
                if (string.IsNullOrWhiteSpace(builder.DataSource) || !System.IO.File.Exists(builder.DataSource))
                {
                    return false;
                }

                using (var connx = new SQLiteConnection(connectionString))
                {
                    connx.Open();

                    // Column names are compared ignoring case, so a column declared as EMPRESA
                    // also counts as present.
                    var colunas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var cmdInfo = connx.CreateCommand())
                    {
                        cmdInfo.CommandText = "PRAGMA table_info([autorizados])";
                        using (var reader = cmdInfo.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                colunas.Add(Convert.ToString(reader["name"]) ?? "");
                            }
                        }
                    }

                    if (colunas.Count == 0)
                    {
                        return false;
                    }
                    if (colunas.Contains("empresa"))
                    {
                        return true;
                    }
                    // A blank company leaves the table untouched and reports false, so the caller
                    // sees that the column is still missing.
                    if (string.IsNullOrWhiteSpace(empresaAutorizados))
                    {
                        return false;
                    }

                    // SQLite's ALTER TABLE cannot change a primary key, so the table is rebuilt:
                    // create autorizados_new, copy the rows, drop the old table, rename. All steps
                    // share one transaction; if any step throws, the transaction is disposed
                    // without Commit and the old table stays as it was.
                    using (var trans = connx.BeginTransaction())
                    using (var cmd = connx.CreateCommand())
                    {
                        cmd.Transaction = trans;
                        // DROP TABLE IF EXISTS clears any leftover autorizados_new so that the
                        // CREATE TABLE cannot fail on it.
                        cmd.CommandText = @"
                DROP TABLE IF EXISTS autorizados_new;
                CREATE TABLE autorizados_new (
                    projeto TEXT NOT NULL,
                    usuario TEXT NOT NULL,
                    empresa TEXT NOT NULL DEFAULT '',
                    PRIMARY KEY (projeto, usuario, empresa)
                );";
                        cmd.ExecuteNonQuery();

                        // Every existing row gets the same company, the trimmed argument. For
                        // example, a row (projeto "vendas", usuario "u1") with empresaAutorizados
                        // " E1 " becomes ("vendas", "u1", "E1"). Only projeto and usuario are
                        // copied, so any other column of the old table is lost. Two rows with the
                        // same projeto and usuario would break the new primary key, making this
                        // insert throw and the whole rebuild roll back.
                        cmd.CommandText = @"
                INSERT INTO autorizados_new (projeto, usuario, empresa)
                SELECT projeto, usuario, @empresa FROM autorizados;";
                        cmd.Parameters.AddWithValue("@empresa", empresaAutorizados.Trim());
                        cmd.ExecuteNonQuery();
                        // The parameters are cleared so the command carries nothing into the DROP
                        // and RENAME batch that follows.
                        cmd.Parameters.Clear();

                        cmd.CommandText = @"
                DROP TABLE autorizados;
                ALTER TABLE autorizados_new RENAME TO autorizados;";
                        cmd.ExecuteNonQuery();

                        trans.Commit();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // ex.ToString() keeps the stack trace in the log, and returning false tells the
                // caller the structure could not be confirmed.
                grava_log("erro ao atualizar estrutura DashboardWeb", "autorizados", ex.ToString(), 1);
                return false;
            }
        }

        /// <summary>
        /// Creates or upgrades the two optional dashboard databases, perfil.db and
        /// Formatacao_numerica.db, in the BIWebIAdb folder next to the folder mpathr returns.
        /// Path.GetFullPath resolves the ".." into an absolute path. Exceptions from either step
        /// are not caught here and reach the caller; perfil runs first, so a failure there means
        /// the formatting database is not set up.
        /// </summary>
        public void InicializarBancosOpcionaisDashboard()
        {
            string pathRoot = mpathr();
            string target = Path.GetFullPath(Path.Combine(pathRoot, "..", "BIWebIAdb", "perfil.db"));
            InicializarBancoPerfil(target);
            string formatacaoTarget = Path.GetFullPath(Path.Combine(pathRoot, "..", "BIWebIAdb", "Formatacao_numerica.db"));
            InicializarBancoFormatacaoNumerica(formatacaoTarget);
        }

        /// <summary>
        /// Holds InicializacaoBancosOpcionaisLock for the whole setup, so two requests cannot copy
        /// the template or alter the table at the same time. The same lock also serialises
        /// InicializarBancoFormatacaoNumerica.
        /// </summary>
        private void InicializarBancoPerfil(string target)
        {
            lock (InicializacaoBancosOpcionaisLock)
            {
                // Directory.CreateDirectory does nothing when the folder already exists, so
                // repeated calls are harmless.
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                // Se o banco não existe ou está vazio, tenta copiar do modelo
                if (!System.IO.File.Exists(target) || new FileInfo(target).Length == 0)
                {
                    // A zero-length target counts as missing, so an empty file left on disk is
                    // replaced too. The template is copied only when it exists and is non-empty;
                    // otherwise the Open below creates an empty database at target and the table
                    // is made from scratch.
                    string source = Path.GetFullPath(Path.Combine(mpathr(), "..", "BIWebIAdb", "perfil_novo.db"));
                    if (System.IO.File.Exists(source) && new FileInfo(source).Length > 0)
                    {
                        System.IO.File.Copy(source, target, overwrite: true);
                    }
                }

                // Garante que a tabela existe e tem a coluna necessária
                using (var connx = new SqliteConnection("Data Source=" + target))
                {
                    connx.Open();
                    using (var cmd = connx.CreateCommand())
                    {
                        // CREATE TABLE IF NOT EXISTS leaves an existing table exactly as it is, so
                        // a table copied from a template without dashboards still needs the
                        // separate column check below.
                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS perfil (
                empresa TEXT,
                usuario TEXT,
                perfil TEXT,
                modulo TEXT,
                dashboards TEXT
            );";
                        cmd.ExecuteNonQuery();

                        // Verifica se a coluna existe, se não, cria
                        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('perfil') WHERE lower(name)='dashboards'";
                        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                        {
                            cmd.CommandText = "ALTER TABLE perfil ADD COLUMN dashboards TEXT";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static because it uses no instance state; it takes the same lock as the perfil setup.
        /// Opening creates the file if it is missing, and CREATE TABLE IF NOT EXISTS lets repeated
        /// calls run without touching existing data.
        /// </summary>
        private static void InicializarBancoFormatacaoNumerica(string target)
        {
            lock (InicializacaoBancosOpcionaisLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var connx = new SqliteConnection("Data Source=" + target))
                {
                    connx.Open();
                    using (var cmd = connx.CreateCommand())
                    {
                        // The primary key (empresa, campo) allows one format row per field per
                        // company. An insert that omits unit and precisao gets 'Auto' and 2.
                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS FieldFormats (
                empresa TEXT NOT NULL,
                campo TEXT NOT NULL,
                tipo TEXT NOT NULL,
                unit TEXT NOT NULL DEFAULT 'Auto',
                precisao INTEGER NOT NULL DEFAULT 2,
                PRIMARY KEY (empresa, campo)
            );";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Returns true whenever it returns at all. It creates the database and table if needed
        /// rather than checking for them, and an exception from the setup propagates instead of
        /// producing false.
        /// </summary>
        public bool ExisteBancoFormatacaoNumerica()
        {
            string pathRoot = mpathr();
            string target = Path.GetFullPath(Path.Combine(pathRoot, "..", "BIWebIAdb", "Formatacao_numerica.db"));

            InicializarBancoFormatacaoNumerica(target);
            return true;
        }
      
        /// <summary>
        /// This and the next three methods build SQLite connection strings for fixed files by
        /// appending "/../BIWebIAdb/" and the file name to mpathr(). Unlike the GetFullPath calls
        /// above, they leave the ".." in the string.
        /// </summary>
        public string fconexaocen()
        {
            return  "Data Source =" + mpathr() + "/../BIWebIAdb/CenariosBI.db" + ";";
        }
        public string fconexaobipivot()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/BIPivot.db" + ";";
        }
        public string fconexaodic()
        {
            return "Data Source =" + mpathr() + "/../BIWebIAdb/DicionarioBI.db" + ";";
        }
        public string fconexaof()
        {
            return  "Data Source =" + mpathr() + "/../BIWebIAdb/Favoritos.db" + ";";
        }


        /// <summary>
        /// Returns only the "Data Source = " prefix, with no file name after it.
        /// </summary>
        public static string conexao64e()
        {
            return "Data Source = ";
        }
        /// <summary>
        /// Returns the estatistica.db path with a trailing ';'. Unlike the fconexao methods, the
        /// result has no "Data Source" key in front of it.
        /// </summary>
        public string mdbpathes()
        {
            string aux = "estatistica.db";
            if (Strings.Trim(Strings.LCase(aux))=="customizado")
            {
               return "";
            }
            else
            {
               return mpathr() + "/../BIWebIAdb/estatistica.db" + ";";
            }            
        }

        /// <summary>
        /// Builds a script that runs on window.onload and shows a jQuery $.notify warning. This
        /// variant uses class "alert alert-warning-2" and passes allow_dismiss true with delay and
        /// timer null, where ExibirMsgAlerta sets timer 12000. The message is placed inside single
        /// quotes as given; msg removes apostrophes before calling here, but a direct call passes
        /// the text unchanged.
        /// </summary>
        public static string ExibirMsgAlerta2(String message) 
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("window.onload=function(){");
            stringBuilder.Append("$.notify({");
            stringBuilder.Append("message:'");
            stringBuilder.Append(message);
            stringBuilder.Append("',");
            stringBuilder.Append("icon:   'fa fa-warning'");
            stringBuilder.Append("}, {");
            stringBuilder.Append("type: 'alert alert-warning-2',");
            stringBuilder.Append("allow_dismiss: true, delay: null, timer: null});}");
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Same script shape as ExibirMsgAlerta2, with class "alert alert-warning" and a 12000
        /// timer instead of the null delay and timer.
        /// </summary>
        private static string ExibirMsgAlerta(String message)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("window.onload=function(){");
            stringBuilder.Append("$.notify({");
            stringBuilder.Append("message:'");
            stringBuilder.Append(message);
            stringBuilder.Append("',");
            stringBuilder.Append("icon:   'fa fa-warning'");
            stringBuilder.Append("}, {");
            stringBuilder.Append("type: 'alert alert-warning',");
            stringBuilder.Append("timer: 12000});}");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Success notice with the fa fa-check icon and class "alert alert-success"; no timer
        /// option is passed.
        /// </summary>
        private static string ExibirMsgSucesso(String message)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("window.onload=function(){");
            stringBuilder.Append("$.notify({");
            stringBuilder.Append("message:'");
            stringBuilder.Append(message);
            stringBuilder.Append("',");
            stringBuilder.Append("icon:   'fa fa-check'");
            stringBuilder.Append("}, {");
            stringBuilder.Append("type: 'alert alert-success'");
            stringBuilder.Append("})};");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Error notice with class "alert alert-danger" and the icon string 'fa
        /// exclamation-triangle'; no timer option is passed.
        /// </summary>
        private static string ExibirMsgErro(String message)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("window.onload=function(){");
            stringBuilder.Append("$.notify({");
            stringBuilder.Append("message:'");
            stringBuilder.Append(message);
            stringBuilder.Append("',");
            stringBuilder.Append("icon:   'fa exclamation-triangle'");    
            stringBuilder.Append("}, {");
            stringBuilder.Append("type: 'alert alert-danger'");
            stringBuilder.Append("});}");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Information notice with the fa fa-info icon and class "alert alert-info".
        /// </summary>
        private static string ExibirMsgInformacao(String message)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("window.onload=function(){");
            stringBuilder.Append("$.notify({");
            stringBuilder.Append("message:'");
            stringBuilder.Append(message);
            stringBuilder.Append("',");
            stringBuilder.Append("icon:   'fa fa-info'");
            stringBuilder.Append("}, {");
            stringBuilder.Append("type: 'alert alert-info'");
            stringBuilder.Append("});}");
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Picks a notification builder by tipo compared in lower case, so "Erro" and "ERRO" both
        /// reach ExibirMsgErro; an unknown tipo gives an empty string. Apostrophes are removed
        /// first because every builder wraps the text in a single-quoted JavaScript string; for
        /// example, "it's done" is shown as "its done".
        /// </summary>
        public static string msg(string txt, string tipo)
        {
            txt = Strings.Replace(txt, "'", "");
            switch (Strings.LCase(tipo))
            {
                case "sucesso":
                    return BaseController.ExibirMsgSucesso(txt);
                case "alerta":
                    return BaseController.ExibirMsgAlerta(txt);
                case "alerta2":
                    return BaseController.ExibirMsgAlerta2(txt);
                case "erro":
                    return BaseController.ExibirMsgErro(txt);
                case "informacao":
                    return BaseController.ExibirMsgInformacao(txt);
                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Writes the string straight into the response body. Encoding.ASCII replaces each
        /// non-ASCII character with '?', so "ação" arrives as "a??o"; respwrite uses UTF-8 instead.
        /// </summary>
        public void Response_Write(string str)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(str);
            HttpContext.Response.Body.Write(bytes);
        }
        #region Envia lista
        /// <summary>
        /// Status 422 signals an error to the client while still sending the HTML body. The status
        /// code and content type must be set before the body write, because they cannot change once
        /// the response has started; a later call in the same request only adds to the body.
        /// </summary>
        public void respwrite(string htmlContent, bool error = false) //Adiciona conteúdo de página
        {
            var response = HttpContext.Response;
            if (!response.HasStarted) response.ContentType = "text/html; charset=utf-8";
            if (error && !response.HasStarted)
            {            
               Response.StatusCode = 422;
            }
            // UTF-8 matches the charset declared in the content type set above.
            byte[] byteList = System.Text.Encoding.UTF8.GetBytes(htmlContent);
            // The write is waited for, so the content is in the response before the method returns.
            response.Body.WriteAsync(byteList, 0, byteList.Length).GetAwaiter().GetResult();

        }
        #endregion
        /// <summary>
        /// Only n equal to 1 has an effect: under padlock it removes the entry GetUser finds for
        /// ctx from UsersLogged. ajusta_ativos runs after the lock is released and only when an
        /// entry was removed, so a ctx with no entry changes nothing.
        /// </summary>
        public void ativos(int n,string ctx)
        {
            bool changed = false;
            if (n == 1)
            {
                lock (padlock)
                {
                    Userr user = GetUser(ctx);
                    if (user != null)
                    {
                        UsersLogged.Remove(user);
                        changed = true;
                    }
                }
            }
            if (changed)
            {                
                ajusta_ativos();
            }
        }

        /// <summary>
        /// Adds or refreshes the UsersLogged entry for the current context, then calls
        /// ajusta_ativos. Without a login in ContextManager or the session, nothing is recorded.
        /// </summary>
        public void RegistrarUsuarioAtivoAtual(string ctx = null)
        {
            // The id comes from the first available of: the ctx argument,
            // ContextManager.GetCurrentCtx(), the "ctx" query value, and the session id. The query
            // is read only when GetCurrentCtx returns null; an empty or blank result skips the
            // query and goes straight to the session id.
            string ctxAtivo = ctx ?? "";
            if (string.IsNullOrWhiteSpace(ctxAtivo))
            {
                ctxAtivo = ContextManager.GetCurrentCtx();
                if (ctxAtivo == null)
                {
                    ctxAtivo = Request.Query["ctx"].ToString();
                }
            }
            if (string.IsNullOrWhiteSpace(ctxAtivo))
            {
                ctxAtivo = HttpContext.Session.Id;
            }

            // Each value is looked up in ContextManager first and then in the session; a null from
            // both becomes "".
            string login = ContextManager.GetValue("login") ?? Session("login") ?? "";
            if (string.IsNullOrWhiteSpace(login))
            {
                return;
            }

            string empresa = ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? "";
            string modulo = ContextManager.GetValue("modulo") ?? Session("modulo") ?? "";

            lock (padlock)
            {
                // Ids match ignoring case, so "ABC" and "abc" refresh the same entry. A new entry
                // gets its logado timestamp (dd/MM/yyyy HH:mm) once, and later calls keep it.
                Userr existing = UsersLogged.FirstOrDefault((Userr user) => string.Equals(user.id, ctxAtivo, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new Userr
                    {
                        id = ctxAtivo,
                        logado = DateTime.Now.ToString("dd/MM/yyyy HH:mm")
                    };
                    UsersLogged.Add(existing);
                }

                // name and empresa are overwritten on every call, empresa even with "". modulo
                // changes only when non-blank, so an earlier module survives a request that has
                // none.
                existing.name = login;
                existing.empresa = empresa;
                if (!string.IsNullOrWhiteSpace(modulo))
                {
                    existing.modulo = modulo;
                }
            }

            // Called after the lock is released, as in ativos.
            ajusta_ativos();
        }
        

        /// <summary>
        /// Sets writeKey to writeValue in a flat settings file with no sections. The original is
        /// copied to a backup in plocal and then rewritten from that copy line by line; finally
        /// deletes the backup whether or not the write succeeded.
        /// </summary>
        public void wwrite(string iniFile, string writeKey, object writeValue, string plocal)
        {
            string strExt2 = "/tempsettingsorig_del.ini";
            string strSource = iniFile;
            string path = plocal + strExt2;
          
          

            try
            {
                int intKeyLen = Strings.Len(writeKey);
                bool keyFoundInFile = false;
                string enfFile = "[eof]";

                // The backup has a fixed name, so any old copy is deleted first and a fresh one
                // taken. plocal is created if missing so the copy has somewhere to go.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
                if (Directory.Exists(plocal) == false)
                {
                    CreateDirectory1(plocal);
                }
                if (System.IO.File.Exists(strSource))
                {
                    System.IO.File.Copy(strSource, path, true);
                }

                // Opening the writer truncates the original file, which is why the copy must be
                // taken first. If an exception occurs partway through, the catch below copies the
                // backup back over the partly written file.
                using (StreamWriter file = new StreamWriter(strSource, false, System.Text.Encoding.UTF8))
                {
                    // A null writeValue throws here, after the original has already been
                    // truncated; the catch then restores it from the backup.
                    string strNewLine = writeKey + " = " + writeValue.ToString();

                    bool keyHasBeenWritten = false;

                  
                    if (System.IO.File.Exists(path))
                    {
                        using (StreamReader reader = new StreamReader(path, System.Text.Encoding.UTF8))
                        {
                            while (reader.Peek() != -1)
                            {
                                string strFileLine = reader.ReadLine();
                                // keyFoundInFile is set by a line starting with "[eof]", not by
                                // the key itself.
                                if (Strings.Mid(strFileLine, 1, 5)==enfFile)
                                {
                                    keyFoundInFile = true;
                                }
                                // A line matches when its first intKeyLen characters equal
                                // writeKey, ignoring case. For example, with writeKey "Port" and
                                // writeValue 8080, the line "port = 80" becomes "Port = 8080".
                                // Every matching line is replaced, not just the first.
                                if (Strings.Mid(Strings.LCase(strFileLine), 1, intKeyLen) == Strings.LCase(writeKey))
                                {
                                    file.WriteLine(strNewLine);
                                    keyHasBeenWritten = true;
                                }
                                else
                                {
                                    // Once "[eof]" has been read with the key still unwritten,
                                    // copying stops: the marker and everything after it are
                                    // dropped and the key is appended below. For example, "a = 1",
                                    // "[eof]", "x" with key "b" leaves "a = 1", "b = v". If the
                                    // key was written before the marker, the marker and the rest
                                    // are copied as usual.
                                    if (keyFoundInFile & keyHasBeenWritten == false)
                                    {
                                        break;
                                    }
                                    file.WriteLine(strFileLine);
                                }
                            }
                            reader.Close();
                        }
                    }
                    // A key found nowhere ends up as the last line. When there was no original to
                    // back up, it becomes the only line.
                    if (keyHasBeenWritten == false)
                    {
                        file.WriteLine(strNewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                // The restore is best-effort: a failure of the copy back is swallowed so that
                // finally still runs.
                grava_log("erro wwrite1", ex.Message,"",0);
                try { if (System.IO.File.Exists(path)) System.IO.File.Copy(path, strSource, true); } catch { }
            }
            finally
            {                
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
        }
        /// <summary>
        /// Section-aware version: sets writeKey inside [section] and keeps the other sections. The
        /// original is copied to plocal + "/tempsettingsorig_del.ini", the same backup name the
        /// flat overload uses, and rewritten from that copy. This overload does not create plocal;
        /// if that folder is missing, the copy throws before the original is opened, so the file
        /// stays unchanged and only a log entry results.
        /// </summary>
        public void wwrite(string iniFile, string section, string writeKey, object writeValue, string plocal)
        {
            string strExt2 = "/tempsettings_del.ini";
            string strOldExt = "/tempsettingsorig_del.ini";

            int intKeyLen = Strings.Len(writeKey);
            int intSectionLen = Strings.Len(section);

            bool sectionFoundInFile = false;
            string enfFile = "[eof]";

            string strSource = plocal + strExt2;
            string path = plocal + strOldExt;
            

            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
                if (System.IO.File.Exists(iniFile))
                {
                    System.IO.File.Copy(iniFile, path, true);
                }
                using (StreamWriter file = new StreamWriter(iniFile, false, System.Text.Encoding.UTF8))
                {
                    string strNewLine = writeKey + " = " + writeValue.ToString();
                    // A bool is written as lowercase "true" or "false", where ToString would give
                    // "True" or "False".
                    if (writeValue.GetType() == typeof(bool))
                    {
                        strNewLine = writeKey + " = " + ((Convert.ToBoolean(writeValue) == true) ? "true" : "false");
                    }
                    bool keyHasBeenWritten = false;
                    // sectionStartPending is true from the moment the [section] header is copied
                    // until the key is written, so the key is searched for and added only inside
                    // that section.
                    bool sectionStartPending = false;
                    if (System.IO.File.Exists(path))
                    {
                        using (StreamReader reader = new StreamReader(path, System.Text.Encoding.UTF8))
                        {

                            while (reader.Peek() != -1)
                            {

                                string strFileLine = reader.ReadLine();
                                if (Strings.Mid(strFileLine, 1, 5) == enfFile)
                                {
                                    sectionFoundInFile = true;
                                }
                                // The header test compares the first length+2 characters with
                                // "[section]" ignoring case; for example, section "Geral" matches
                                // "[geral]". The test is skipped while a section is already
                                // pending.
                                if (Strings.Mid(Strings.LCase(strFileLine), 1, intSectionLen + 2) == "[" + Strings.LCase(section) + "]" & sectionStartPending == false)
                                {
                                    sectionStartPending = true;
                                    file.WriteLine(strFileLine);

                                }
                                else if (Strings.Mid(Strings.LCase(strFileLine), 1, intKeyLen) == Strings.LCase(writeKey) & sectionStartPending == true)
                                {
                                    file.WriteLine(strNewLine);
                                    keyHasBeenWritten = true;
                                    sectionStartPending = false;
                                }
                                else if (Strings.Mid(Strings.LCase(strFileLine), 1, 1) == "[" & sectionStartPending == true & keyHasBeenWritten == false)
                                {

                                    file.WriteLine(strNewLine);
                                    file.WriteLine(strFileLine);
                                    keyHasBeenWritten = true;
                                    sectionStartPending = false;
                                }
                                else
                                {
                                    // Outside the pending section, an "[eof]" line with the key
                                    // still unwritten stops the copy. The marker and later lines
                                    // are dropped, and the section header and key are appended
                                    // below.
                                    if (sectionFoundInFile & keyHasBeenWritten == false)
                                    {
                                        break;
                                    }
                                    file.WriteLine(strFileLine);
                                }
                            }
                            reader.Close();
                        }
                    }
                    // If the section was the last one in the file, pending is still true and only
                    // the key line is added under it; otherwise a new "[section]" header is
                    // written first.
                    if (keyHasBeenWritten == false)
                    {
                        if (sectionStartPending == false)
                        {
                            file.WriteLine("[" + section + "]");
                        }
                        file.WriteLine(strNewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                grava_log("erro wwrite", ex.Message, "", 0);
                try { if (System.IO.File.Exists(path)) System.IO.File.Copy(path, iniFile, true); } catch { }
            }
            finally
            {
                // Each deletion is wrapped on its own so one failure neither stops the other nor
                // raises an exception out of finally.
                try { if (System.IO.File.Exists(strSource)) System.IO.File.Delete(strSource); } catch { }
                try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
            }
        }
        /// <summary>
        /// Creates, but does not open, a connection for the provider named by tipo, after
        /// acha_tipoc maps it and it is lowercased. The literal text "path" in conexao is replaced
        /// with mpathr(), case-sensitively, so "Data Source=path/../BIWebIAdb/x.db" becomes
        /// mpathr() + "/../BIWebIAdb/x.db". Returns null for "hana", for the OLE DB fallback on a
        /// non-Windows server, and when a constructor throws.
        /// </summary>
        public object oconexao(string conexao = "", string tipo = "", string nomedatasource = "", bool testar = false)
        {
            string connxaux = Strings.Replace(conexao, "path", mpathr());
            Object Connx = default;
            tipo = acha_tipoc(tipo).ToLower();

            try
            {
                // The ".db" test runs on the original conexao, before the "path" replacement. It
                // is done in lower case, so ".DB" also counts, and it wins over whatever tipo
                // says.
                if (tipo == "sqlite" || Strings.InStr(Strings.LCase(conexao), ".db") > 0)
                {
                    Connx = new SqliteConnection(connxaux);
                }
                else if (tipo == "sqlclient")
                {
                    SqlConnection ssqlconection = new SqlConnection(connxaux);
                    Connx = ssqlconection;
                }
                else if (tipo == "mysqlclient")
                {
                    if (!testar)
                    {
                        MySql.Data.MySqlClient.MySqlConnection oraconection = new MySql.Data.MySqlClient.MySqlConnection(connxaux);
                        Connx = oraconection;
                    }
                    else
                    {
                        MySql.Data.MySqlClient.MySqlConnection oraconection = new MySql.Data.MySqlClient.MySqlConnection(connxaux);
                        Connx = oraconection;
                    }

                }
                else if (tipo == "DB2")
                {
                }
                else if (tipo == "firebirdclient")
                {
                    FirebirdSql.Data.FirebirdClient.FbConnection oraconection = new FirebirdSql.Data.FirebirdClient.FbConnection(connxaux);
                    Connx = oraconection;

                }
                else if (tipo == "oracleclient")
                {
                    OracleConnection oraconection = new OracleConnection(connxaux);
                    Connx = oraconection;

                }
                else if (tipo == "hana")
                {
                }
                else if (tipo == "sybase")
                {
                    grava_log("sybase", "", "", 0);
                    iAnywhere.Data.SQLAnywhere.SAConnection oraconection = new iAnywhere.Data.SQLAnywhere.SAConnection(connxaux);
                    Connx = oraconection;
                }
                else
                {
                    // Any tipo not matched above falls back to OLE DB, which exists only on
                    // Windows; elsewhere null is returned without a log entry.
                    if (!OperatingSystem.IsWindows()) return null;
                    OleDbConnection connx = new OleDbConnection(connxaux);
                    grava_log("conexao","", "tipo: " +tipo,1);
                    Connx = connx;
                }
                return Connx;
            }
            catch (Exception ex)
            {
                grava_log("Erro ao ler conexao", ex.Message, "tipo: " + tipo, 1);
                return null;
            }
        }

        /// <summary>
        /// Tests a connection string by opening it and reading the "Tables" schema, with using
        /// closing it again. Returns "" on success and the exception message on failure, which is
        /// also logged. Unlike oconexao, it does not replace "path", so conx must already hold the
        /// real location.
        /// </summary>
        public string oschema(string conx, string tipo)
        {
            tipo = (acha_tipoc(tipo)).ToLower();
            try
            {

                // Only a SQLite file path has its backslashes turned into forward slashes; the
                // other providers get the string as given, as oconexao opens it.
                if (tipo == "sqlite" || Strings.InStr(Strings.LCase(conx), ".db") > 0)
                {
                    using (var con = new SqliteConnection(conx.Replace(@"\", "/")))
                    {
                        con.Open();
                        var tables = con.GetSchema("Tables");
                    }
                }
                else if (tipo == "sqlclient")
                {
                    using (var con = new SqlConnection(conx))
                    {
                        con.Open();
                        var tables = con.GetSchema("Tables");
                    }
                }
                else if (tipo == "mysqlclient")
                {
                    using (var con = new MySql.Data.MySqlClient.MySqlConnection(conx))
                    {
                        con.Open();
                        var tables = con.GetSchema("Tables");
                    }
                }
                else if (tipo == "DB2")
                {
                }
                else if (tipo == "firebirdclient")
                {

                    using (var con = new FirebirdSql.Data.FirebirdClient.FbConnection(conx))
                    {
                        con.Open();
                        var tables = con.GetSchema("Tables");
                    }

                }
                else if (tipo == "postgreclient")
                {
                    using (var con = new Npgsql.NpgsqlConnection(conx))
                    {
                        con.Open();
                        var tables = con.GetSchema("Tables");
                    }
                }
                else if (tipo == "oracleclient")
                {

                    using (var con = new OracleConnection(conx))
                    {
                        con.Open();
                        var tables = con.GetSchema("Tables");
                    }

                }
                else if (tipo == "hana")
                {
                }
                else if (tipo == "sybase")
                {
                    using (var con = new iAnywhere.Data.SQLAnywhere.SAConnection(conx))
                    {
                        con.Open();
                        var tables = con.GetSchema("Tables");
                    }
                }
                else
                {
                    // On a non-Windows server the fallback returns a message instead of trying,
                    // and since that message is not empty it reads as a failure.
                    if (!OperatingSystem.IsWindows()) return "OLE DB está disponível apenas no Windows.";
                    using (var con = new OleDbConnection(conx))
                    {
                        grava_log("schema","", "tipo: " +tipo,1);
                        con.Open();
                        var tables = con.GetSchema("Tables");
                    }
                }
                return "";
            }
            catch (Exception ex)
            {
                string res = ex.Message;
                grava_log("Erro ao testar: ", ex.Message, "", 1);
                return res;
            }
        }
        /// <summary>
        /// Builds, but does not execute, a command for query1 on connx, matched to the provider.
        /// tipo is mapped by acha_tipoc and compared as returned, without the ToLower the other two
        /// methods apply. SQLite is chosen when connx's ConnectionString contains ".db". Most
        /// branches set CommandTimeout to 5000, which ADO.NET counts in seconds; the Oracle
        /// commands and some commands built without a connection keep the provider default.
        /// </summary>
        public object ocommand(string query1 = "", object connx = null, string tipo = "", string strin = "", bool testar = false)
        {
            object afthiso = null;
            string connectionString = "";
            try
            {
                // Reflection lets one line read ConnectionString from any provider's connection. A
                // null connx or a type without that property gives "", and an exception while
                // reading is ignored with the same result.
                connectionString = connx?.GetType().GetProperty("ConnectionString")?.GetValue(connx)?.ToString() ?? "";
            }
            catch (Exception)
            {
                // Ignora erros ao obter connectionString
            }
            tipo = acha_tipoc(tipo);

            if (tipo == "sqlite" || Strings.InStr(Strings.LCase(connectionString), ".db") > 0)
            {
                // The cast needs connx to be a SqliteConnection or null; null gives a command with
                // no connection, and any other type throws InvalidCastException, which is not
                // caught here.
                return new SqliteCommand(query1, (SqliteConnection)connx);
            }
            else if (tipo == "sqlclient")
            {
                if (connx != null)
                {
                    SqlCommand sSqlCommand = new SqlCommand(query1, (SqlConnection)connx);
                    sSqlCommand.CommandTimeout = 5000;
                    afthiso = sSqlCommand;
                }
                else
                {
                    SqlCommand oracommand = new SqlCommand();
                    afthiso = oracommand;
                }

            }
            else if (tipo == "sybase")
            {
                if (connx != null)
                {
                    iAnywhere.Data.SQLAnywhere.SACommand oracommand = new iAnywhere.Data.SQLAnywhere.SACommand(query1, (iAnywhere.Data.SQLAnywhere.SAConnection)connx);
                    oracommand.CommandTimeout = 5000;
                    afthiso = oracommand;
                }
                else
                {
                    iAnywhere.Data.SQLAnywhere.SACommand oracommand = new iAnywhere.Data.SQLAnywhere.SACommand();
                    afthiso = oracommand;
                }

            }
            else if (tipo == "DB2")
            {
            }
            else if (tipo == "mysqlclient" | tipo == "sqlite" | tipo == "postgreclient")
            {
                // With testar set, this branch builds Npgsql commands, so connx must then be an
                // NpgsqlConnection. Without testar and with a connection, a MySqlConnection is
                // expected, whichever of the three names tipo holds.
                if (testar == false)
                {
                    if (connx != null)
                    {
                        MySql.Data.MySqlClient.MySqlCommand oracommand = new MySql.Data.MySqlClient.MySqlCommand(query1, (MySql.Data.MySqlClient.MySqlConnection)connx);
                        oracommand.CommandTimeout = 5000;
                        afthiso = oracommand;
                    }
                    else if (tipo == "mysqlclient")
                    {
                        MySql.Data.MySqlClient.MySqlCommand oracommand = new MySql.Data.MySqlClient.MySqlCommand();
                        oracommand.CommandTimeout = 5000;
                        afthiso = oracommand;
                    }
                    else if (tipo == "sqlite")
                    {
                        SqliteCommand oracommand = new SqliteCommand();
                        oracommand.CommandTimeout = 5000;
                        afthiso = oracommand;
                    }
                    else if (tipo == "postgreclient")
                    {
                        Npgsql.NpgsqlCommand oracommand = new Npgsql.NpgsqlCommand();
                        oracommand.CommandTimeout = 5000;
                        afthiso = oracommand;
                    }
                }
                else
                {
                    if (connx != null)
                    {
                        Npgsql.NpgsqlCommand oracommand = new Npgsql.NpgsqlCommand(query1, (Npgsql.NpgsqlConnection)connx);
                        oracommand.CommandTimeout = 5000;
                        afthiso = oracommand;
                    }
                    else
                    {
                        Npgsql.NpgsqlCommand oracommand = new Npgsql.NpgsqlCommand();
                        afthiso = oracommand;
                    }
                }
            }
            else if (tipo == "firebirdclient")
            {
                if (connx != null)
                {

                    FirebirdSql.Data.FirebirdClient.FbCommand oracommand = new FirebirdSql.Data.FirebirdClient.FbCommand(query1, (FirebirdSql.Data.FirebirdClient.FbConnection)connx);
                    oracommand.CommandTimeout = 5000;
                    afthiso = oracommand;
                }
                else
                {
                    FirebirdSql.Data.FirebirdClient.FbCommand oracommand = new FirebirdSql.Data.FirebirdClient.FbCommand();
                    oracommand.CommandTimeout = 5000;
                    afthiso = oracommand;
                }

            }
            else if (tipo == "oracleclient")
            {
                if (connx != null)
                {
                    OracleCommand oracommand = new OracleCommand(query1, (OracleConnection)connx);
                    afthiso = oracommand;
                }
                else
                {
                    OracleCommand oracommand = new OracleCommand();
                    afthiso = oracommand;
                }


            }
            else if (tipo == "hana" | strin == "idx")
            {
            }
            else
            {
                // The OLE DB fallback exists only on Windows; elsewhere it returns null, with or
                // without a connection.
                if (connx != null)
                {
                    if (!OperatingSystem.IsWindows()) return null;
                    OleDbCommand oracommand = new OleDbCommand(query1, (OleDbConnection)connx);
                    grava_log("command","", connx +" tipo: " +tipo,1);
                    oracommand.CommandTimeout = 5000;
                    afthiso = oracommand;
                }
                else
                {
                    if (!OperatingSystem.IsWindows()) return null;
                    OleDbCommand oracommand = new OleDbCommand();
                    grava_log("command","", "tipo: "+tipo,1);
                    oracommand.CommandTimeout = 5000;
                    afthiso = oracommand;
                }
            }
            // null when no branch created a command, for example for tipo "hana".
            return afthiso;
        }


        // Verifica se uma string está em base64 verificando os caracteres permitidos e o tamanho.
        private bool IsBase64String(string s)
        {
            // Null or empty input is rejected before Trim, so Trim is never called on null.
            if (string.IsNullOrEmpty(s))
                return false;

            // Trimming means surrounding spaces or line breaks count against neither the length
            // check nor the character check.
            s = s.Trim();

            // Base64 deve ter um tamanho que é múltiplo de 4
            if (s.Length % 4 != 0)
                return false;

            // Verifica se todos os caracteres são válidos para base64
            foreach (var c in s)
            {
                if (!((c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') ||
                    c == '+' || c == '/' || c == '='))
                {
                    return false;
                }
            }

            // Tentar converter para array de bytes e verificar se é múltiplo de 8
            var bytes = Convert.FromBase64String(s);
            // Requiring a decoded length that is a multiple of 8 is stricter than Base64 validity.
            // For example, 12 characters without padding decode to 9 bytes and give false, while
            // 12 characters ending in one "=" decode to 8 bytes and give true.
            return bytes.Length % 8 == 0;
        }

    }
}
