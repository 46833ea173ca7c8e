/*
 * Fills derived date columns in a DataTable, reads and rewrites INI-style text, evaluates small
 * arithmetic expressions built from row values, builds a user list and locates dashboard XML
 * files. Virtual date columns are recorded by RegistrarCampoDataVirtual in the table's
 * ExtendedProperties, flagged by MarcarCampoDataVirtualPreenchido, and computed on demand by
 * PreencherCamposDataVirtuaisNecessarios through FormatarCampoDataVirtual. All three lock the
 * table, because they share the same two property slots. rreadv1 and acha read values from lines
 * already in memory, while ddelete and ddelete1 rewrite a file on disk from a temporary copy
 * placed under plocal. The dashboard lookups scan the DashboardWeb folder of the session's module,
 * and pathformat keeps a per-dashboard folder inside formatacoes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using DevExpress.XtraReports.UI;
using System.Xml;
using System.Linq;
using System.Data;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.XtraReports.Parameters;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Configuration;
using System.Data.SqlTypes;
using Hangfire;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using System.Diagnostics;
using Microsoft.Extensions.Primitives;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Microsoft.AspNetCore.Mvc.Controller
    {

        /// <summary>
        /// Records that virtual column campoVirtual is derived from column campoOrigem at
        /// granularity periodo. Names compare case-insensitively. Registering the same name again
        /// replaces its source and period but leaves any filled mark in place, so a column that is
        /// already filled is not recomputed.
        /// </summary>
        private static void RegistrarCampoDataVirtual(DataTable tabela, string campoVirtual, string campoOrigem, string periodo)
        {
            // Locking on the table itself serialises this with the fill and mark methods, which
            // use the same property slots; the dictionary is created on the first registration.
            lock (tabela)
            {
                if (!(tabela.ExtendedProperties[CamposDataVirtuaisKey] is Dictionary<string, (string campoOrigem, string periodo)> mapeamento))
                {
                    mapeamento = new Dictionary<string, (string campoOrigem, string periodo)>(StringComparer.OrdinalIgnoreCase);
                    tabela.ExtendedProperties[CamposDataVirtuaisKey] = mapeamento;
                }

                mapeamento[campoVirtual] = (campoOrigem, periodo);
            }
        }

        /// <summary>
        /// Flags a virtual column as already holding values, so
        /// PreencherCamposDataVirtuaisNecessarios skips it; adding the same name twice has no
        /// further effect.
        /// </summary>
        private static void MarcarCampoDataVirtualPreenchido(DataTable tabela, string campoVirtual)
        {
            lock (tabela)
            {
                if (!(tabela.ExtendedProperties[CamposDataPreenchidosKey] is HashSet<string> preenchidos))
                {
                    preenchidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    tabela.ExtendedProperties[CamposDataPreenchidosKey] = preenchidos;
                }

                preenchidos.Add(campoVirtual);
            }
        }

        /// <summary>
        /// Fills only the requested virtual columns that are registered, not yet filled, and whose
        /// virtual and source columns both exist, then marks each one filled so later calls skip
        /// it. A null or empty request returns at once, and a table with no registrations is left
        /// untouched.
        /// </summary>
        protected void PreencherCamposDataVirtuaisNecessarios(DataTable tabela, ISet<string> camposNecessarios)
        {
            if (camposNecessarios == null || camposNecessarios.Count == 0)
            {
                return;
            }

            // The lock is held for the whole fill, so other threads that register, mark or fill on
            // this same table wait until every requested column is done.
            lock (tabela)
            {
                if (!(tabela.ExtendedProperties[CamposDataVirtuaisKey] is Dictionary<string, (string campoOrigem, string periodo)> mapeamento))
                {
                    return;
                }

                if (!(tabela.ExtendedProperties[CamposDataPreenchidosKey] is HashSet<string> preenchidos))
                {
                    preenchidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    tabela.ExtendedProperties[CamposDataPreenchidosKey] = preenchidos;
                }

                foreach (string campoVirtual in camposNecessarios)
                {
                    // Requested names that fail any of these checks are skipped silently rather
                    // than raising.
                    if (!mapeamento.TryGetValue(campoVirtual, out (string campoOrigem, string periodo) destino) ||
                        preenchidos.Contains(campoVirtual) ||
                        !tabela.Columns.Contains(campoVirtual) ||
                        !tabela.Columns.Contains(destino.campoOrigem))
                    {
                        continue;
                    }

                    Stopwatch stopwatchCampoVirtual = Stopwatch.StartNew();
                    // Formatted text is cached per distinct source value, so 1,000,000 rows
                    // holding 400 distinct dates are formatted only 400 times; boxed DateTime keys
                    // compare by value, so equal dates share one entry.
                    var cache = new Dictionary<object, string>();
                    int processados = 0;
                    foreach (DataRow row in tabela.Rows)
                    {
                        processados++;
                        // Progress is logged every 100000 rows, so a table of 250000 rows logs at
                        // 100000 and at 200000 before the final summary.
                        if (processados % 100000 == 0)
                        {
                            grava_log("PERF cdatas incremental progresso", processados.ToString(), $"campo={campoVirtual}; origem={destino.campoOrigem}; total={tabela.Rows.Count}; tempo={stopwatchCampoVirtual.Elapsed}");
                        }
                        // Rows whose source is null keep whatever the virtual column already
                        // holds.
                        if (!row.IsNull(destino.campoOrigem))
                        {
                            object valor = row[destino.campoOrigem];
                            if (!cache.TryGetValue(valor, out string valorVirtual))
                            {
                                DateTime data;
                                // Other values are parsed from their text with the current
                                // culture's rules. A value that fails to parse skips only this
                                // row, and because it is not cached it is parsed again on every
                                // row where it repeats.
                                if (valor is DateTime valorDataTime)
                                {
                                    data = valorDataTime;
                                }
                                else if (!DateTime.TryParse(valor.ToString(), out data))
                                {
                                    continue;
                                }

                                valorVirtual = FormatarCampoDataVirtual(data, destino.periodo);
                                cache[valor] = valorVirtual;
                            }

                            row[campoVirtual] = valorVirtual;
                        }
                    }

                    // The column is marked filled even when some rows were skipped, so those rows
                    // are not retried by a later call.
                    preenchidos.Add(campoVirtual);
                    grava_log("PERF cdatas incremental", stopwatchCampoVirtual.Elapsed.ToString(), $"campo={campoVirtual}; origem={destino.campoOrigem}; linhas={tabela.Rows.Count}; distintos={cache.Count}");
                }
            }
        }

        /// <summary>
        /// Turns a date into label text for a period name, matched after lowercasing and trimming,
        /// so "Trimestre " still matches. The names are Portuguese with accents, and month and
        /// weekday names come from the pt-BR culture. An unknown period yields an empty string,
        /// which the fill then writes into every row that has a date.
        /// </summary>
        private static string FormatarCampoDataVirtual(DateTime data, string periodo)
        {
            switch (Strings.LCase(periodo).Trim() ?? "")
            {
                case "ano":
                    return data.Year.ToString().Trim();
                // Year first, then the two-digit month, a dash and the month name; for March this
                // gives the year, then "/03-março", so sorting the text also sorts the values in
                // time order.
                case "ano/mês":
                    return data.ToString("yyyy") + "/" + data.Month.ToString("00") + "-" + data.ToString("MMMM", new CultureInfo("pt-BR")).Trim();
                case "mês":
                    return data.Month.ToString("00") + "-" + data.ToString("MMMM", new CultureInfo("pt-BR"));
                // Period numbers come from integer division of the zero-based month: month 8 gives
                // (7/3)+1 = 3. The cases below follow the same pattern with 4, 6 and 2, so month 8
                // gives quadrimestre 2, semestre 2 and bimestre 4.
                case "trimestre":
                    return ((data.Month - 1) / 3 + 1).ToString().Trim();
                case "quadrimestre":
                    return ((data.Month - 1) / 4 + 1).ToString().Trim();
                case "semestre":
                    return ((data.Month - 1) / 6 + 1).ToString().Trim();
                case "bimestre":
                    return ((data.Month - 1) / 2 + 1).ToString().Trim();
                case "dia":
                    return data.Day.ToString().Trim();
                case "dia da semana":
                    return data.ToString("dddd", new CultureInfo("pt-BR")).Trim();
                case "data":
                    return data.ToString("dd/MM/yyyy");
                // Two-digit 24-hour value: 9 p.m. gives "21" and 9 a.m. gives "09".
                case "hora":
                    return data.ToString("HH");
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Reads a display label from config.ini under mpathr(), keyed as empresa_modulo_campo_key.
        /// When no label is stored it falls back to "amigo_(key)", with amigo defaulting to key, so
        /// key "total" with no amigo gives "total_(total)".
        /// </summary>
        private string getlabeldata(string lempresa, string modulo, string campo, string key, string amigo = "")
        {
            string lkey = lempresa + "_" + modulo + "_" + campo + "_" + key;
            string label = cread(mpathr() + "/config.ini", lkey);
            if (string.IsNullOrEmpty(amigo))
            {
                amigo = key;
            }
            if (string.IsNullOrEmpty(label))
            {
                label = $"{amigo}_({key})";
            }

            return label;
        }
        /// <summary>
        /// Substitutes row values into a space-separated template. A token that names a column of r
        /// becomes that column's text with commas turned to dots; any other token, where the
        /// indexer throws, is kept as written. Tokens are joined without spaces, so "preco * 2"
        /// with preco = 1,5 yields "1.5*2". Repeated spaces produce empty tokens, which fail the
        /// lookup and add nothing.
        /// </summary>
        private string ajusta(string txt, DataRow r)
        {
            string res = "";
            string[] campos = txt.Split(" ");
            for (int i = 0; i <= campos.Length - 1; i++)
            {
                try
                {
                    res = res + Strings.Replace(r[campos[i]].ToString(), ",", ".");
                }
                catch (Exception)
                {
                    res = res + campos[i];
                }
            }
            return res;
        }
        /// <summary>
        /// Evaluates txt as a DataTable column expression on a one-row table and converts the
        /// result to double; blank input gives 0. Commas are turned into dots first, so "1,5*2"
        /// evaluates as 1.5*2 = 3. There is no catch, so text the expression parser rejects reaches
        /// the caller as an exception.
        /// </summary>
        private double ProcessCommand(string txt)
        {
            if (string.IsNullOrEmpty(Strings.Trim(txt)))
            {
                return 0;
            }

            txt = Strings.Replace(txt, ",", ".");
            var table = new DataTable();
            var colum = new DataColumn("Eval", Type.GetType("System.Double"), expr: txt);
            table.Columns.Add(colum);
            table.Rows.Add(0);
            return Conversions.ToDouble(table.Rows[0]["Eval"]);
        }

        /// <summary>
        /// Reads one key from INI-style lines in memory. Section and key match case-insensitively
        /// after trimming, and the value is cut from the original line, so its case is kept: lines
        /// "[Geral]" and "Cor=Azul" searched with ("geral", "COR") give "Azul". A null array, a
        /// missing section or key, or any exception returns chars.
        /// </summary>
        public string rreadv1(string[] vvformat, string section, string searchKey, string chars = "")
        {
            try
            {
                if (vvformat == null)
                    return chars;

                string targetSection = section.ToLower().Trim();
                string targetKey = searchKey.ToLower().Trim();
                bool inSection = false;

                foreach (string line in vvformat)
                {
                    string lineTrim = line.ToLower().Trim();

                    // The header is matched as a prefix, so a line such as "[geral] extra" also
                    // opens the "geral" section.
                    if (lineTrim.StartsWith("[" + targetSection + "]"))
                    {
                        inSection = true;
                        continue;
                    }
                    else if (lineTrim.StartsWith("[") && inSection)
                    {
                        // Any later header closes the section, but scanning goes on, so a second
                        // block with the same header is searched as well.
                        inSection = false;
                    }

                    if (inSection)
                    {
                        int eq = lineTrim.IndexOf('=');
                        if (eq > 0)
                        {
                            string key = lineTrim.Substring(0, eq).Trim();
                            // A key ending in "_" is never returned, so searching for such a name
                            // always ends with chars.
                            if (key == targetKey && !key.EndsWith("_"))
                            {
                                string value = line.Substring(eq + 1).Trim();
                                return value;
                            }
                        }

                        // Se linha for outra seção (e não começar com [), limpa estado
                        if (line.IndexOf("[") == 1 && line.IndexOf("]") > 0 && line.IndexOf("_") > 0)
                        {
                            inSection = false;
                        }
                    }
                }

                return chars;
            }
            catch
            {
                return chars;
            }
        }

        /// <summary>
        /// Returns the formatting folder for one dashboard under intranet/&lt;session
        /// module&gt;/formatacoes, with ".xml" removed from the name, and creates it when it is
        /// absent. Both paths are resolved to full form. A name that resolves anywhere other than
        /// the base folder or inside it, such as "../x", raises ArgumentException before any folder
        /// is created. An empty name yields the base folder itself.
        /// </summary>
        public string pathformat(string dashboard)
        {
            string baseformat = (this.mpath("")) + "/intranet/" + Session("modulo") + "/formatacoes";
            string pathformat = baseformat + "/" + Strings.Replace(dashboard, ".xml", "");
            pathformat = pathformat.Replace("/", "/");
            string baseCompleto = Path.GetFullPath(baseformat).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string pathCompleto = Path.GetFullPath(pathformat).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(pathCompleto, baseCompleto, StringComparison.Ordinal) &&
                !pathCompleto.StartsWith(baseCompleto + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new ArgumentException("Nome de dashboard inválido.", nameof(dashboard));
            }
            if (!Directory.Exists(pathformat))
            {
                CreateDirectory1(pathformat);
            }
            return pathformat;
        }
        public void grava_hashr()
        {
        }
        public void restaura_sessaor(string n = "")
        {
        }
        /// <summary>
        /// Removes a whole section from an INI file in place. The file is copied to
        /// tempsettingsorig_del.ini under plocal, then the original is rewritten from that copy.
        /// The rewrite drops the line starting with "[section]" and every line after it up to the
        /// next header, which is kept. Returns "" whether or not it succeeds, because every
        /// exception is swallowed.
        /// </summary>
        public object ddelete(string iniFile, string section, string plocal)
        {
            try
            {
                string tempDir = "/tempsettings_del.ini";
                string tempDir1 = "/tempsettingsorig_del.ini";

                int lsection = Strings.Len(section);
                bool break_while = false;
                const string eof = "[eof]";
                string careq = iniFile;
                string tempse = plocal + tempDir;
                string tempse1 = plocal + tempDir1;

                if (System.IO.File.Exists(tempse1)) // apaga tempfile 
                {
                    System.IO.File.Delete(tempse1);
                }
                if (System.IO.File.Exists(careq))
                {
                    System.IO.File.Copy(careq, tempse1, true);
                }
                // copia e desativa linha 
                var writer = new StreamWriter(careq, append: false, Encoding.Default);
                // True while the lines being read belong to the section being removed.
                bool Header = false;

                if (System.IO.File.Exists(tempse1))  // testa tempfile
                {
                    using (StreamReader reader = new StreamReader(tempse1, Encoding.Default))
                    {
                        while (reader.Peek() != -1)
                        {
                            string line = reader.ReadLine();
                            // After a line starting with "[eof]", the next line that would be
                            // copied outside the removed section ends the loop unwritten. The
                            // marker and everything after it are therefore dropped, unless the
                            // marker itself closes the removed section, in which case the marker
                            // is written as that closing header.
                            if ((Strings.Mid(line, 1, 5) ?? "") == (eof ?? "")) { break_while = true; }
                            // The header test compares a lowercase prefix of section length plus 2
                            // characters, covering the two brackets.
                            if ((Strings.Mid(Strings.LCase(line), 1, lsection + 2) ?? "") == (("[" + Strings.LCase(section) + "]") ?? "") & Header == false)
                            {
                                Header = true;
                            }

                            else if (Strings.Mid(Strings.LCase(line), 1, 1) == "[" & Header == true)
                            {
                                writer.WriteLine(line);
                                Header = false;
                            }
                            else if (Header == false)
                            {
                                if (break_while == true)
                                    break;
                                writer.WriteLine(line);
                            }
                        }
                        reader.Close();
                    }
                }

                writer.Close();
                try
                {
                    if (System.IO.File.Exists(tempDir))
                    {
                        System.IO.File.Delete(tempDir);
                    }
                    if (System.IO.File.Exists(tempDir1))
                    {
                        System.IO.File.Delete(tempDir1);
                    }
                }
                catch
                {
                }

                return "";

            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Works like ddelete but keeps the section and removes only the lines inside it whose text
        /// before the first "=" equals searchkey case-insensitively and whose character just after
        /// searchkey's length is not "_". Every other line, including the other keys of the
        /// section, is copied. Always returns "".
        /// </summary>
        public object ddelete1(string iniFile, string section, string searchkey, string plocal)
        {
            try
            {
                string tempDir = "/tempsettings_del.ini";
                string tempDir1 = "/tempsettingsorig_del.ini";

                int lsection = Strings.Len(section);
                bool break_while = false;
                const string eof = "[eof]";
                string careq = iniFile;
                string tempse = plocal + tempDir;
                string tempse1 = plocal + tempDir1;
                int lkey = Strings.Len(searchkey);

                if (System.IO.File.Exists(tempse1)) // apaga tempfile 
                {
                    System.IO.File.Delete(tempse1);
                }
                if (System.IO.File.Exists(careq))
                {
                    System.IO.File.Copy(careq, tempse1, true);
                }
                // copia e desativa linha 
                var writer = new StreamWriter(careq, append: false, Encoding.Default);
                bool Header = false;

                if (System.IO.File.Exists(tempse1))  // testa tempfile
                {
                    using (StreamReader reader = new StreamReader(tempse1, Encoding.Default))
                    {
                        while (reader.Peek() != -1)
                        {
                            string line = reader.ReadLine();
                            // ss holds the trimmed, lowercase text before the first "="; it stays
                            // empty for lines with no "=".
                            int pp = Strings.InStr(Strings.LCase(line), "=", CompareMethod.Binary);
                            string ss = "";
                            if (pp > 0)
                            {
                                ss = Strings.Trim(Strings.Mid(Strings.LCase(line), 1, pp - 1));
                            }
                            // After a line starting with "[eof]", the next line that reaches the
                            // ordinary copy branch ends the loop unwritten; the marker itself is
                            // written only when it closes the open section.
                            if ((Strings.Mid(line, 1, 5) ?? "") == (eof ?? "")) { break_while = true; }
                            // The section header is kept and sets Header, so the lines that follow
                            // are tested against searchkey.
                            if ((Strings.Mid(Strings.LCase(line), 1, lsection + 2) ?? "") == (("[" + Strings.LCase(section) + "]") ?? "") & Header == false)
                            {
                                Header = true;
                                writer.WriteLine(line);
                            }

                            // =====================================================
                            // nao copia a linha da secao e chave expecific.
                            // =====================================================
                            else if (!((Strings.Trim(Strings.LCase(ss)) ?? "") == (Strings.Trim(Strings.LCase(searchkey)) ?? "")
                                        & Strings.Mid(Strings.LCase(line), lkey + 1, 1) != "_" & (Header == true)))
                            {

                                // =====================================================
                                // Percorre ate o final da secao se não encontrotu nada.
                                // =====================================================
                                if (Strings.Mid(Strings.LCase(line), 1, 1) == "[" & Header == true)
                                {
                                    writer.WriteLine(line);
                                    Header = false;
                                }

                                // =====================================================
                                // Grava lina normalemnte
                                // =====================================================
                                else
                                {
                                    if (break_while == true)
                                        break;
                                    writer.WriteLine(line);

                                }
                            }
                        }

                        reader.Close();
                    }
                }

                writer.Close();
                try
                {
                    if (System.IO.File.Exists(tempDir))
                    {
                        System.IO.File.Delete(tempDir);
                    }
                    if (System.IO.File.Exists(tempDir1))
                    {
                        System.IO.File.Delete(tempDir1);
                    }
                }
                catch
                {
                }

                return "";

            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Finds the first line in conne that contains str and whose text before "=" equals str
        /// case-insensitively after trimming. It returns the text after the first "=", passed
        /// through decifrar and trimmed. A line that contains str but has no "=" is used whole.
        /// Returns "" for a null array and null when nothing matches.
        /// </summary>
        public string acha(string[] conne, string str)
        {
            if (conne == null)
            {
                return "";
            }
            for (int i = 0, loopTo = Information.UBound(conne, 1); i <= loopTo; i++)
            {
                if (conne[i].Contains(str))
                {
                    string ll = conne[i];
                    int pp = Strings.InStr(ll, "=", CompareMethod.Binary);
                    if (pp > 0)
                    {
                        if ((Strings.LCase(Strings.Trim(Strings.Mid(ll, 1, pp - 1))) ?? "") != (Strings.LCase(Strings.Trim(str)) ?? "")) { continue; }
                    }
                    string ss = Strings.InStr(ll, "=", CompareMethod.Binary).ToString();
                    return Strings.Trim(this.decifrar(Strings.Mid(ll, (int)Math.Round(Conversions.ToDouble(ss) + 1d)), false));
                };
            }
            return null;
        }
        /// <summary>
        /// Builds a table with columns Nome, Amigavel, Email, Whatsapp and Perfil for the current
        /// company from two sources: an external query configured through obtem_externo, then the
        /// local sqlite usuarios table. Rows are appended in that order without removing
        /// duplicates, so a login found in both sources appears twice. Returns null rather than an
        /// empty table when no rows were found.
        /// </summary>
        public DataTable ObtenhaClientesDatatableUsuariosAdministradores(string empresa)
        {
            DataTable retutable = new DataTable();
            retutable.Columns.Add("Nome");
            retutable.Columns.Add("Amigavel");
            retutable.Columns.Add("Email");
            retutable.Columns.Add("Whatsapp");
            retutable.Columns.Add("Perfil");

            string sql = obtem_externo("sql_externocad", ContextManager.GetValue("lempresa"));
            string connection = obtem_externo("conexao_externo", ContextManager.GetValue("lempresa"));
            string tconnection = obtem_externo("tipo_externo", ContextManager.GetValue("lempresa"));

            // The external source is used only when its SQL, connection and type are all
            // non-blank; otherwise only the local table is read.
            if (!string.IsNullOrEmpty(Strings.Trim(sql)) & !string.IsNullOrEmpty(Strings.Trim(connection)) & !string.IsNullOrEmpty(Strings.Trim(tconnection)))
            {
                try
                {
                    // The placeholders are replaced with session values whose single quotes are
                    // doubled, so each value stays inside its SQL string literal.
                    sql = Strings.Replace(sql, "#login#", Session("login")?.Replace("'", "''"));
                    sql = Strings.Replace(sql, "#senha#", Session("senha")?.Replace("'", "''"));

                    string tipoc = acha_tipoc(Strings.Trim(tconnection));
                    var tabela = ExecutaSQLDataTable(sql, Strings.Replace(connection, "path", mpathr()), tipoc);
                    if (tabela != null)
                    {
                        for (int x = 0, loopTo4 = tabela.Rows.Count - 1; x <= loopTo4; x++)
                        {
                            // The login and adm columns are read without a guard. If either is
                            // missing, the outer catch ends the external pass, and rows already
                            // added are kept.
                            string login = Strings.Trim(tabela.Rows[x]["login"].ToString());
                            string adm = Strings.Trim(tabela.Rows[x]["adm"].ToString());
                            if ((adm == "true") | (adm == "sim"))
                            {
                                adm = "Administrador";
                            }
                            else
                            {
                                adm = "Cliente";
                            }

                            if (adm == "criador")
                            {
                                adm = "Criador";
                            }

                            // Each optional column is read in its own try, so a missing column
                            // leaves only that field empty and the row is still added.
                            string email = "";
                            try
                            {
                                email = Strings.Trim(tabela.Rows[x]["email"].ToString());
                            }
                            catch
                            {
                            }

                            string whatsapp = "";
                            try
                            {
                                whatsapp = Strings.Trim(tabela.Rows[x]["whatsapp"].ToString());
                            }
                            catch
                            {
                            }

                            string amigavel = "";
                            try
                            {
                                amigavel = Strings.Trim(tabela.Rows[x]["amigavel"].ToString());
                            }
                            catch
                            {
                            }

                            var perfilEndpoint = tabela.Columns.Contains("perfil") ? Strings.Trim(tabela.Rows[x]["perfil"].ToString()) : "";

                            // Rows with a blank login are skipped.
                            if (!string.IsNullOrEmpty(Strings.Trim(login)))
                            {
                                    DataRow row = retutable.NewRow();
                                    row[0] = login;
                                    row[1] = amigavel;
                                    row[2] = email;
                                    row[3] = whatsapp;
                                    row[4] = perfilEndpoint;
                                    retutable.Rows.Add(row);
                                
                            }
                        }
                    }
                }
                catch
                {
                }
            }

   
            var tabela0 = this.ExecutaSQLDataTable("Select * from usuarios where empresa='" + ContextManager.GetValue("lempresa")?.Replace("'", "''") + "'", this.fconexaou(), "sqlite");

            if (tabela0 != null)
            {
                if (tabela0.Rows.Count > 0)
                {
                    for (int x = 0, loopTo = tabela0.Rows.Count - 1; x <= loopTo; x++)
                    {
                        // In the local table, amigavel is optional and checked with Contains,
                        // while usuario, email and whatsapp must exist.
                        string login = this.snull(tabela0.Rows[x]["usuario"], "").Trim();

                        string amigavel = tabela0.Columns.Contains("amigavel") ? this.snull(tabela0.Rows[x]["amigavel"], "") : "";
                        string email = this.snull(tabela0.Rows[x]["email"], "");
                        string whatsapp = this.snull(tabela0.Rows[x]["whatsapp"], "");
                        string perfil = "";
                        try
                        {
                            // Grouping yields each distinct non-empty profile once, and they are
                            // joined with commas, such as "vendas,financeiro". Any failure leaves
                            // perfil empty for this user only.
                            DataTable tabelaPerfilUsuario = this.ExecutaSQLDataTable(
                                $"Select perfil from perfil where empresa='{ContextManager.GetValue("lempresa")?.Replace("'", "''")}' and usuario='{login.Replace("'", "''")}' and perfil<>'' group by perfil",
                                this.fconexaop(),
                                "sqlite");
                            if (tabelaPerfilUsuario != null)
                            {
                                perfil = string.Join(",", tabelaPerfilUsuario.AsEnumerable()
                                    .Select(row => this.snull(row["perfil"], "").Trim())
                                    .Where(valor => !string.IsNullOrWhiteSpace(valor)));
                            }
                        }
                        catch
                        {
                        }

                        if (!string.IsNullOrEmpty(Strings.Trim(login)))
                        {
                            DataRow row = retutable.NewRow();
                            row[0] = login;
                            row[1] = amigavel;
                            row[2] = email;
                            row[3] = whatsapp;
                            row[4] = perfil;
                            retutable.Rows.Add(row);
                        }
                    }
                }
            }

            try
            {
                if (retutable.Rows.Count > 0)
                {
                    return retutable;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }
        /// <summary>
        /// Resolves a dashboard title to its file id. Every file in
        /// intranet/&lt;module&gt;/DashboardWeb is loaded as XML, and the Text attribute of its
        /// first Title element is compared case-insensitively with nome. A match returns the file
        /// name without ".xml", so ".../DashboardWeb/vendas.xml" gives "vendas"; otherwise nome is
        /// returned unchanged. Nothing is caught here, so a file that is not XML or has no Title
        /// element raises to the caller.
        /// </summary>
        public string ObtenhaDashboardIdPeloNome(string path, string nome)
        {
            path = path + "/intranet/" + Session("modulo");

            if (System.IO.Directory.Exists(path + "/DashboardWeb"))
            {
                string[] files = System.IO.Directory.GetFiles(path + "/DashboardWeb");
                foreach (string file in files)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(file);

                    var exemploTitulo = doc.DocumentElement.SelectNodes("//Title")[0].Attributes["Text"].InnerText;

                    if ((Strings.LCase(exemploTitulo) ?? "") == (Strings.LCase(nome) ?? ""))
                    {
                        int lastIndex = file.LastIndexOf("/");
                        string dashname = file.Substring(lastIndex + 1);
                        dashname = dashname.Substring(0, dashname.LastIndexOf(".xml"));
                        return dashname;
                    }
                }
            }
            return nome;
        }
        /// <summary>
        /// Returns the id of the ordem-th XML dashboard, counting from 1, in the order
        /// Directory.GetFiles lists the files, which this code does not sort. A missing folder or
        /// an ordem past the count gives "". An ordem of 0 or below indexes before the start, and
        /// the catch turns that into null. NonAction keeps MVC from routing requests to this
        /// method.
        /// </summary>
        [NonAction]
        public string ObtenhaDashboardIdPelaOrdem(string path, int ordem)
        {
            try
            {
                string res;

                ArrayList dashboards = new ArrayList();

                path = path + "/intranet/" + Session("modulo");

                if (System.IO.Directory.Exists(path + "/DashboardWeb"))
                {
                    string[] files = System.IO.Directory.GetFiles(path + "/DashboardWeb");
                    foreach (string file in files)
                    {
                        System.IO.FileInfo f = new System.IO.FileInfo(file);


                        // The extension is tested with Contains, and the id is the file name cut
                        // at its last ".xml".
                        if (f.Extension.Contains(".xml"))
                        {
                            dashboards.Add(f.Name.Substring(0, f.Name.LastIndexOf(".xml")));
                        }
                    }

                    if (dashboards.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(ordem.ToString()))
                        {
                            if (ordem <= dashboards.Count)
                            {
                                res = dashboards[ordem - 1].ToString();
                                return res;
                            }
                        }


                    }
                }

                return "";
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
