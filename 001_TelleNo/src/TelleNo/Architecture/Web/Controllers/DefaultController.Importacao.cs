/*
 * Handles controller requests for filter queries, date-range shortcuts, package import, connection
 * tests and pass-through links, all scoped by the "modulo" and "lempresa" values read from
 * ContextManager. A filter query is read from a .memo file under the module folder, stored raw in
 * ViewBag, passed through repc and repq, and then run. An import extracts an uploaded ZIP into the
 * company folder after checking that each entry path stays inside it. It then replaces that
 * module's rows in the SQLite "dicionario" table from dicionario.xml inside one transaction.
 * Finally it copies config.ini settings into the matching "aplicativos" row and deletes config.ini
 * only after that update succeeds.
 */
using TelleNo.Architecture.Web.Controllers;
using FirebirdSql.Data.FirebirdClient;
using Ionic.Zip;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.VisualBasic;
using MySql.Data.MySqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using System.Linq;
using System.Text;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultController : BaseController
    {

        /// <summary>
        /// Builds the file name from vfiltro: "" reads query_tfiltro.memo and "2" reads
        /// query_tfiltro2.memo. Returns null when the file is missing or the text is empty after
        /// substitution. Otherwise it returns the table from running the text on pega_conexao()
        /// with the given connection type.
        /// </summary>
        public DataTable rodafiltro(string vfiltro, string formd, string tpconex)
        {

            string vmodulo = ContextManager.GetValue("modulo") ?? string.Empty;

            string strbanco = "";
            string varquivo = mpath("") + "/intranet/" + vmodulo + "/query_tfiltro" + vfiltro + ".memo";
            if (System.IO.File.Exists(varquivo))
            {
                StreamReader srq = new StreamReader(varquivo);
                while (srq.Peek() != -1)
                {
                    // Each line is padded with spaces on both sides, so a keyword at the end of
                    // one line does not fuse with the first token of the next line.
                    strbanco = strbanco + " " + srq.ReadLine() + " ";
                }
                srq.Close();
            }

            //Tratar os filtros
            if (vfiltro == "")
                ViewBag.tfiltro = strbanco;
            // ViewBag receives the query text before repc and repq run, so the view sees the
            // unsubstituted text. Values of vfiltro other than "", "2", "3" and "4" set no ViewBag
            // entry but still run the query.
            if (vfiltro == "2")
                ViewBag.tfiltro2 = strbanco;
            if (vfiltro == "3")
                ViewBag.tfiltro3 = strbanco;
            if (vfiltro == "4")
                ViewBag.tfiltro4 = strbanco;

            strbanco = repq(repc(strbanco, "", "", "", "", ""), formd);
            if (strbanco != "")
                return ExecutaSQLDataTable(strbanco, pega_conexao(), tpconex, "", "", 0, null);
            else
                return null;
        }

        /// <summary>
        /// Returns sucesso plus a "start||end" pair of dates formatted as MM/dd/yyyy for the named
        /// shortcut. An unknown name gives sucesso=false, and any exception gives the
        /// calendar-limit message.
        /// </summary>
        [HttpPost]
        public ActionResult atalhodata(string n)
        {

            try
            {
                switch (n)
                {
                    case "Hoje":
                        return Json(new
                        {
                            sucesso = true,
                            resultado = System.DateTime.Now.ToString("MM/dd/yyyy") + "||" + System.DateTime.Now.ToString("MM/dd/yyyy")
                        });

                    case "Ontem":
                        return Json(new
                        {
                            sucesso = true,
                            resultado = DateAndTime.DateAdd(DateInterval.Day, -1, System.DateTime.Now).ToString("MM/dd/yyyy") + "||" + DateAndTime.DateAdd(DateInterval.Day, -1, System.DateTime.Now).ToString("MM/dd/yyyy")
                        });

                    case "Semana Atual":
                        int weekdayval;

                        weekdayval = 7;
                        int v;

                        // Weekday with Sunday as first day numbers Sunday 1 through Saturday 7.
                        v = weekdayval - DateAndTime.Weekday(System.DateTime.Now, FirstDayOfWeek.Sunday);

                        // Traced for a Wednesday (weekday 4): a1 adds 7-4+1 = 4 days, which lands
                        // on the next Sunday. a2 adds 7-4-7+1 = -3 days, which lands on this
                        // week's Sunday. The result therefore runs from this week's Sunday to the
                        // following Sunday.
                        var a1 = DateAndTime.DateAdd(DateInterval.Day, weekdayval - DateAndTime.Weekday(System.DateTime.Now, FirstDayOfWeek.Sunday) + 1, System.DateTime.Now);
                        var a2 = DateAndTime.DateAdd(DateInterval.Day, weekdayval - DateAndTime.Weekday(System.DateTime.Now, FirstDayOfWeek.Sunday) - weekdayval + 1, System.DateTime.Now);
                        return Json(new
                        {
                            sucesso = true,
                            resultado = a2.ToString("MM/dd/yyyy") + "||" + a1.ToString("MM/dd/yyyy")
                        }); ;

                    case "Mês Atual":
                        int i;
                        object[] j;

                        // February length comes from whether the calendar year of the current
                        // culture divides by 4.
                        if (System.Threading.Thread.CurrentThread.CurrentCulture.Calendar.GetYear(System.DateTime.Now) % 4 == 0)
                        {
                            i = 29;
                        }
                        else
                        {
                            i = 28;
                        }

                        // Days per month, indexed from 0, so month number minus one selects the
                        // entry; for example month 4 gives index 3, which is 30.
                        j = new object[] { 31, i, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
                        int l;
                        int k;

                        l = Convert.ToInt32(DateAndTime.Now.Month);
                        k = Convert.ToInt32(l) - 1;

                        int m;
                        m = Convert.ToInt32(j[k]);

                        string p;
                        string o;

                        // DateSerial with the month's day count gives the last day, and day 1
                        // gives the first day. Both are turned into strings and parsed back
                        // through ShortDate so that only the date part reaches the MM/dd/yyyy
                        // output.
                        p = DateAndTime.DateSerial(System.DateTime.Now.Year, System.DateTime.Now.Month, Convert.ToInt32(m)).ToString();
                        o = DateAndTime.DateSerial(System.DateTime.Now.Year, System.DateTime.Now.Month, Convert.ToInt32("01")).ToString();

                        var dici = System.DateTime.Parse(Strings.FormatDateTime(System.DateTime.Parse(o), DateFormat.ShortDate));
                        var dfim = System.DateTime.Parse(Strings.FormatDateTime(System.DateTime.Parse(p), DateFormat.ShortDate));
                        return Json(new
                        {
                            sucesso = true,
                            resultado = dici.ToString("MM/dd/yyyy") + "||" + dfim.ToString("MM/dd/yyyy")
                        });

                    case "Ano Atual":
                        string h;
                        string g;
                        // Uses the current culture's calendar year with 12/31 and 01/01. The
                        // result is January 1 through December 31 of that year.
                        h = DateAndTime.DateSerial(System.Threading.Thread.CurrentThread.CurrentCulture.Calendar.GetYear(System.DateTime.Now), Convert.ToInt32("12"), Convert.ToInt32("31")).ToString();

                        g = DateAndTime.DateSerial(System.Threading.Thread.CurrentThread.CurrentCulture.Calendar.GetYear(System.DateTime.Now), Convert.ToInt32("01"), Convert.ToInt32("01")).ToString();
                        return Json(new
                        {
                            sucesso = true,
                            resultado = System.DateTime.Parse(Strings.FormatDateTime(System.DateTime.Parse(g), DateFormat.ShortDate)).ToString("MM/dd/yyyy") + "||" + System.DateTime.Parse(Strings.FormatDateTime(System.DateTime.Parse(h), DateFormat.ShortDate)).ToString("MM/dd/yyyy")
                        });

                    case "Últimos 12 meses fechados":
                        int q;
                        object[] r;
                        if (System.Threading.Thread.CurrentThread.CurrentCulture.Calendar.GetYear(System.DateTime.Now) % 4 == 0)
                        {
                            q = 29;
                        }
                        else
                        {
                            q = 28;
                        }

                        r = new object[] { 31, q, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

                        int u;

                        // Month number of the month before the current one, used to look up that
                        // month's length in r.
                        u = Convert.ToInt32(DateTime.Now.AddMonths(-1).Month);

                        int w;

                        w = Convert.ToInt32(u.ToString()) - 1;

                        int x;

                        x = Convert.ToInt32(r[w]);

                        string s;

                        s = DateTime.Now.AddMonths(-1).ToString();


                        // s becomes the last day of the previous month. This is its day count
                        // applied to the year and month of now minus one month.
                        s = System.DateTime.Parse(DateAndTime.DateSerial(System.DateTime.Parse(s).Year, System.DateTime.Parse(s).Month, (x)).ToString()).ToString();

                        string t;
                        // t goes back 11 more months from s and is moved to day 1. Together with s
                        // this spans 12 whole months that end with last month.
                        t = System.DateTime.Parse(s).AddMonths(-11).ToString();

                        t = DateAndTime.DateSerial(System.DateTime.Parse(t).Year, System.DateTime.Parse(t).Month, (Convert.ToInt32("01"))).ToString();


                        var datini = System.DateTime.Parse(DateTime.Parse(Strings.FormatDateTime(System.DateTime.Parse(s), DateFormat.ShortDate)).ToString());
                        var datfim = System.DateTime.Parse(DateTime.Parse(Strings.FormatDateTime(System.DateTime.Parse(t), DateFormat.ShortDate)).ToString());
                        // datfim holds the earlier date (t) and datini holds the later date (s).
                        // The pair is therefore still emitted as start||end.
                        return Json(new
                        {
                            sucesso = true,
                            resultado = datfim.ToString("MM/dd/yyyy") + "||" + datini.ToString("MM/dd/yyyy")
                        });

                    default:
                        return Json(new
                        {
                            sucesso = false,
                            resultado = traduz("Erro..")
                        });
                }
            }
            catch (Exception er)
            {
                // Any exception in the date arithmetic ends here, and it always reports the
                // calendar-limit message whatever the actual cause.
                return Json(new
                {
                    sucesso = false,
                    resultado = traduz("A data inicial e final nao podem exceder os limites do calendário!")
                });
            }
        }



        /// <summary>
        /// Runs in a fixed order: checks the upload, extracts the ZIP, imports the dictionary, then
        /// applies config.ini. A failure in any step is caught and returned as "Erro ao importar"
        /// with the message. Files extracted before the failure stay on disk.
        /// </summary>
        [HttpPost]
        public IActionResult btnimportar()
        {
            try
            {
                string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
                string lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                // Only the first uploaded file is processed; any others in the form are ignored.
                var arquivoZip = Request.Form.Files.FirstOrDefault();

                string txt = "";
                if (Request.Form.Files.Count == 0)
                {
                    return Json(new
                    {
                        sucesso = false,
                        resultado = "Nenhum arquivo foi enviado."
                    });
                }


                if (arquivoZip == null || arquivoZip.Length == 0)
                {
                    return Json(new
                    {
                        sucesso = false,
                        resultado = "O arquivo enviado está vazio."
                    });
                }

                // The check looks only at the file extension, compared case-insensitively, so
                // ".ZIP" is accepted. The contents are checked only when ZipFile.Read parses them.
                if (!string.Equals(Path.GetExtension(arquivoZip.FileName), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    return Json(new
                    {
                        sucesso = false,
                        resultado = "Selecione somente um arquivo ZIP."
                    });
                }
                string destino = Path.Combine(mpathr(), lempresa);

                if (!Directory.Exists(destino))
                {
                    Directory.CreateDirectory(destino);
                }

                using (var streamZip = arquivoZip.OpenReadStream())
                using (var zip = ZipFile.Read(streamZip))
                {
                    // Every entry is checked before it is extracted, so a bad entry stops the loop
                    // at that point. Entries already written before it are kept, and existing
                    // files are overwritten without prompting.
                    foreach (ZipEntry entry in zip)
                    {
                        ValidarDestinoZip(destino, entry.FileName);
                        entry.Extract(destino, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                var arquivoDicionario = Path.Combine(destino, "dicionario.xml");
                // Throws if dicionario.xml was not in the archive, so config.ini is never applied
                // without a successful dictionary import.
                ImportarDicionarioXml(arquivoDicionario, modulo, lempresa);


                string vcaminho_config = mpathr() + "/" + lempresa + "/config.ini";


                if (System.IO.File.Exists(vcaminho_config))
                {
                    String[] linhas;
                    linhas = System.IO.File.ReadAllLines(vcaminho_config, Encoding.GetEncoding("UTF-8"));
                    int i;
                    for (i = 0; i <= linhas.Length - 1; i += 1)
                    {
                        string[] vntemp;
                        if (linhas[i] != "")
                        {
                            // Splits on the two-character separator "= ", so a line like "tema =
                            // azul" gives key "tema " and value "azul". A non-empty line without
                            // "= " has no second element and raises an exception, which aborts the
                            // import.
                            vntemp = linhas[i].Split("= ");
                            // The modulo and empresa keys are skipped so the update cannot change
                            // the two columns its WHERE clause matches on.
                            if (vntemp[0] != "" && vntemp[0].Trim() != "modulo" && vntemp[0].Trim() != "empresa")
                            {
                                if (txt != "")
                                    txt = txt + ",";

                                vntemp[1] = vntemp[1].Trim();
                                vntemp[1] = vntemp[1].Replace("'", "''");
                                // The key is quoted as an identifier and the value is quoted as a
                                // string literal with single quotes doubled. Each line thus adds a
                                // fragment like "tema"='azul' to the SET list.
                                txt = txt + IdentificadorSqlite(vntemp[0].Trim()) + "='" + vntemp[1] + "'";
                            }
                        }
                    }

                    string vsql;
                    string vretorno;

                    vsql = "Update aplicativos set " + txt + " where modulo='" + EscaparSqlite(modulo) + "' and empresa='" + EscaparSqlite(lempresa) + "'";

                    // rodascalar's non-empty return is taken as an error text and sent back. In
                    // that case config.ini stays in place.
                    vretorno = rodascalar(vsql, fconexaoap(), "sqlite");
                    if (vretorno != "")
                        return Json(new
                        {
                            sucesso = false,
                            resultado = vretorno
                        });

                    // config.ini is deleted only after the update succeeds.
                    System.IO.File.Delete(vcaminho_config);
                }

                return Json(new
                {
                    sucesso = true
                });
            }
            catch (Exception e)
            {
                return Json(new
                {
                    sucesso = false,
                    resultado = $"Erro ao importar: {e.Message}"
                });
            }

        }

        /// <summary>
        /// Replaces every dictionary row for the session company and the target module with the
        /// rows of the first table in the XML file. It works inside one SQLite transaction, so
        /// either all rows are inserted or none are. Returns the number of inserted rows.
        /// </summary>
        private int ImportarDicionarioXml(string arquivoXml, string moduloDestino, string empresaDestino)
        {
            if (!System.IO.File.Exists(arquivoXml))
                throw new FileNotFoundException("O arquivo do dicionário não foi encontrado.", arquivoXml);

            var conjunto = new DataSet();
            // ReadSchema applies any inline schema in the file, so column types come from the XML
            // rather than being inferred as strings.
            conjunto.ReadXml(arquivoXml, XmlReadMode.ReadSchema);

            if (conjunto.Tables.Count == 0)
                throw new Exception("O arquivo dicionario.xml não possui registros.");

            DataTable tabelaXml = conjunto.Tables[0];

            using var conexao = new SqliteConnection(fconexaodic());
            conexao.Open();

            using var transacao = conexao.BeginTransaction();

            try
            {
                var colunasTabela = new List<string>();

                using (var comando = conexao.CreateCommand())
                {
                    comando.Transaction = transacao;
                    // table_info returns one row per column of the table and no rows when the
                    // table does not exist. That is why an empty list is reported below as a
                    // missing table.
                    comando.CommandText = "PRAGMA table_info(\"dicionario\")";

                    using (var leitor = comando.ExecuteReader())
                    {
                        while (leitor.Read())
                        {
                            var nomeColuna = leitor["name"]?.ToString() ?? "";

                            if (!string.IsNullOrWhiteSpace(nomeColuna))
                                colunasTabela.Add(nomeColuna);
                        }
                    }
                }

                if (colunasTabela.Count == 0)
                    throw new Exception("A tabela dicionario não foi encontrada.");

                // The name lookup ignores case, so XML column "Campo" matches table column
                // "campo". ToDictionary throws if two XML columns differ only in case.
                var colunasXml = tabelaXml.Columns
                    .Cast<DataColumn>()
                    .ToDictionary(c => c.ColumnName, StringComparer.OrdinalIgnoreCase);

                // Keeps table column order and includes empresa and modulo even when the XML lacks
                // them. For example, a table (empresa, modulo, campo, tipo) with XML columns
                // (Campo, Rotulo) imports empresa, modulo and campo.
                var colunasImportacao = colunasTabela
                    .Where(nomeColuna =>
                        nomeColuna.Equals("empresa", StringComparison.OrdinalIgnoreCase) ||
                        nomeColuna.Equals("modulo", StringComparison.OrdinalIgnoreCase) ||
                        colunasXml.ContainsKey(nomeColuna))
                    .ToList();

                if (colunasImportacao.Count == 0)
                    throw new Exception("Nenhuma coluna compatível foi encontrada no dicionário.");

                // The company written to and deleted from the table comes from
                // Session("lempresa"), not from the empresaDestino argument.
                string empresa = Session("lempresa");

                using (var comando = conexao.CreateCommand())
                {
                    comando.Transaction = transacao;

                    // Old rows are removed inside the same transaction, so a later failed insert
                    // brings them back on rollback.
                    comando.CommandText =
                        "DELETE FROM \"dicionario\" " +
                        "WHERE \"empresa\" = @empresa AND \"modulo\" = @modulo";

                    comando.Parameters.AddWithValue("@empresa", empresa);
                    comando.Parameters.AddWithValue("@modulo", moduloDestino);

                    comando.ExecuteNonQuery();
                }

                string listaColunas = string.Join(",",
                    colunasImportacao.Select(nomeColuna =>
                        "\"" + nomeColuna.Replace("\"", "\"\"") + "\""));

                // Placeholders are numbered by position, matching listaColunas one to one. With
                // the example above the statement is INSERT INTO "dicionario"
                // ("empresa","modulo","campo") VALUES (@valor0,@valor1,@valor2).
                string parametrosSql = string.Join(",",
                    colunasImportacao.Select((nomeColuna, indice) =>
                        "@valor" + indice));

                string sqlInsert =
                    "INSERT INTO \"dicionario\" " +
                    "(" + listaColunas + ") " +
                    "VALUES (" + parametrosSql + ")";

                int linhasImportadas = 0;

                foreach (DataRow linha in tabelaXml.Rows)
                {
                    using (var comando = conexao.CreateCommand())
                    {
                        comando.Transaction = transacao;
                        comando.CommandText = sqlInsert;

                        for (int indiceColuna = 0; indiceColuna < colunasImportacao.Count; indiceColuna++)
                        {
                            string nomeColuna = colunasImportacao[indiceColuna];
                            object? valor;

                            // empresa and modulo are always overridden by the destination values,
                            // even when the XML row carries its own.
                            if (nomeColuna.Equals("empresa", StringComparison.OrdinalIgnoreCase))
                            {
                                valor = empresa;
                            }
                            else if (nomeColuna.Equals("modulo", StringComparison.OrdinalIgnoreCase))
                            {
                                valor = moduloDestino;
                            }
                            else
                            {
                                DataColumn colunaXml = colunasXml[nomeColuna];
                                valor = linha[colunaXml];

                                // An empty XML cell comes back as DBNull and is stored as SQL
                                // NULL.
                                if (valor == null || valor == DBNull.Value)
                                    valor = DBNull.Value;
                            }

                            var parametro = comando.CreateParameter();
                            parametro.ParameterName = "@valor" + indiceColuna;
                            parametro.Value = valor ?? DBNull.Value;
                            comando.Parameters.Add(parametro);
                        }

                        int afetadas = comando.ExecuteNonQuery();

                        // Each statement must report exactly one affected row, or the whole import
                        // rolls back.
                        if (afetadas != 1)
                            throw new Exception("Não foi possível inserir uma linha do dicionário.");

                        linhasImportadas++;
                    }
                }

                transacao.Commit();

                return linhasImportadas;
            }
            catch
            {
                // Rollback has its own try so that a failure there does not replace the exception
                // being handled. The bare throw then rethrows that exception with its stack
                // intact.
                try
                {
                    transacao.Rollback();
                }
                catch
                {
                    // Evita ocultar o erro original caso a transação já tenha sido encerrada.
                }

                throw;
            }
        }

        /// <summary>
        /// Reads name, declared type and primary-key position for each column of "dicionario". The
        /// position is 0 for non-key columns and 1-based for key columns. Throws when the table has
        /// no columns.
        /// </summary>
        private List<ColunaDicionarioSqlite> ObterColunasTabelaDicionario(
    SqliteConnection conexao,
    SqliteTransaction transacao)
        {
            var colunas = new List<ColunaDicionarioSqlite>();

            using (var comando = conexao.CreateCommand())
            {
                comando.Transaction = transacao;
                comando.CommandText = "PRAGMA table_info(dicionario)";

                using (var leitor = comando.ExecuteReader())
                {
                    while (leitor.Read())
                    {
                        string nome = leitor["name"]?.ToString() ?? string.Empty;
                        string tipo = leitor["type"]?.ToString() ?? string.Empty;

                        int ordemPk = 0;
                        if (leitor["pk"] != DBNull.Value)
                        {
                            ordemPk = Convert.ToInt32(leitor["pk"]);
                        }

                        if (!string.IsNullOrWhiteSpace(nome))
                        {
                            colunas.Add(new ColunaDicionarioSqlite
                            {
                                Nome = nome,
                                Tipo = tipo,
                                OrdemPk = ordemPk
                            });
                        }
                    }
                }
            }

            if (colunas.Count == 0)
            {
                throw new InvalidOperationException("A tabela dicionario não existe ou não possui colunas.");
            }

            return colunas;
        }

        /// <summary>
        /// Makes a value fit between single quotes in SQLite by doubling each quote, so d'agua
        /// becomes d''agua. Null becomes the empty string.
        /// </summary>
        private static string EscaparSqlite(string valor)
        {
            return (valor ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any inner double quote, so na"me becomes
        /// "na""me". Blank names throw instead of producing an empty identifier.
        /// </summary>
        private static string IdentificadorSqlite(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome))
            {
                throw new ArgumentException("O identificador SQL não pode estar vazio.", nameof(nome));
            }

            return "\"" + nome.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Throws unless the entry resolves to the destination folder or somewhere below it. For
        /// example, "../x.txt" resolves beside the folder and is rejected.
        /// </summary>
        private static void ValidarDestinoZip(string pastaDestino, string nomeEntrada)
        {
            string destinoCompleto = Path.GetFullPath(pastaDestino);

            // Both separator styles are mapped to the platform separator before resolving, so
            // "a\..\..\x" is normalised the same way on every OS.
            string caminhoPretendido = nomeEntrada
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);

            string caminhoCompleto = Path.GetFullPath(Path.Combine(destinoCompleto, caminhoPretendido));

            // The trailing separator stops a sibling folder such as "dest2" from passing as a
            // child of "dest".
            string prefixo = destinoCompleto.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;

            // Windows paths compare without regard to case and other systems compare exactly,
            // matching how each file system treats names.
            StringComparison comparacao = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            if (!caminhoCompleto.StartsWith(prefixo, comparacao) &&
                !caminhoCompleto.Equals(destinoCompleto, comparacao))
            {
                throw new InvalidDataException(
                    "O arquivo ZIP contém um caminho inválido: " + nomeEntrada);
            }
        }

        /// <summary>
        /// Looks up the module's connection type, then opens and closes a connection with the
        /// matching provider to prove the connection string works. Any open failure is returned
        /// with its message.
        /// </summary>
        [HttpPost]
        public IActionResult btntestar([FromBody] CenInput vdeletar)
        {


            try
            {
                string vmodulo = ContextManager.GetValue("modulo");
                string vlempresa = ContextManager.GetValue("lempresa");
                DataTable vtb;

                vtb = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + EscaparSqlite(vmodulo) + "' and empresa='" + EscaparSqlite(vlempresa) + "'", fconexaoap(), "sqlite", "", "", 0, null);
                // With no matching aplicativos row the type is an empty string, which is then
                // passed to acha_tipoc.
                var vtipoc = (vtb != null && vtb.Rows.Count > 0) ? snull(vtb.Rows[0]["tipoconexao"], "") : "";

                var banco = pega_conexao();
                var conx = acha_tipoc(vtipoc);

                var tipoConexao = Strings.LCase(conx);

                // This check is separate from the chain below, so any connection string containing
                // ".db" is opened as SQLite. A second provider may also be tried if the type
                // matches one.
                if (tipoConexao == "sqlite" || (Strings.InStr(Strings.LCase(banco), ".db")) > 0)
                { //SQLITE
                    var cx_sqlite = new Microsoft.Data.Sqlite.SqliteConnection(banco);
                    cx_sqlite.Open();
                    cx_sqlite.Close();
                }

                if (tipoConexao == "sqlclient")
                {
                    var myConnection1 = new Microsoft.Data.SqlClient.SqlConnection(banco);
                    myConnection1.Open();
                    myConnection1.Close();
                }
                else if (tipoConexao == "oracleclient")
                {
                    var cx_oracle = new Oracle.ManagedDataAccess.Client.OracleConnection(banco);
                    cx_oracle.Open();
                    cx_oracle.Close();
                }
                else if (tipoConexao == "mysqlclient")
                {
                    var cx_mysql = new MySql.Data.MySqlClient.MySqlConnection(banco);
                    cx_mysql.Open();
                    cx_mysql.Close();
                }
                else if (tipoConexao == "postgreclient")
                {
                    var cx_npgsql = new Npgsql.NpgsqlConnection(banco);
                    cx_npgsql.Open();
                    cx_npgsql.Close();
                }
                else if (Strings.LCase(conx) == "sybase")
                {
                    var cx_anywhere = new iAnywhere.Data.SQLAnywhere.SAConnection(banco);
                    cx_anywhere.Open();
                    cx_anywhere.Close();
                }
                else if (tipoConexao == "firebirdclient")
                {
                    var cx_firebird = new FirebirdSql.Data.FirebirdClient.FbConnection(banco);
                    cx_firebird.Open();
                    cx_firebird.Close();
                }

                // Success is also reported when the type matches no branch and no connection was
                // opened.
                return Json(new
                {
                    sucesso = true
                });
            }
            catch (Exception er)
            {
                return Json(new
                {
                    sucesso = false,
                    resultado = "Erro ao abrir conexão: " + er.Message
                });
            }
        }


        /// <summary>
        /// Writes a small key file under the "tv" folder holding the module, company and encrypted
        /// login and password. It returns a host-relative link that carries the file's number.
        /// </summary>
        [HttpPost]
        public IActionResult btnlink([FromBody] CenInput vdeletar)
        {

            string vmodulo = ContextManager.GetValue("modulo") ?? string.Empty;
            string vlempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            var vceller = HttpContext.Request.Host.ToString();
            if (!Directory.Exists(mpathr() + "/tv"))
            {
                CreateDirectory1(mpathr() + "/tv");
            }

            int indice;
            // Drawn before the loop, this value is kept as the file name only if all 100
            // candidates below already exist.
            indice = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
            int i;
            for (i = 1; i <= 100; i += 1)
            {
                // Each candidate lies in [1, int.MaxValue). The first one with no existing file
                // becomes the name.
                int candidato = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
                if (!System.IO.File.Exists(mpathr() + "/tv/" + candidato))
                {
                    indice = candidato;
                    break;
                }
            }
            var arquivo = mpathr() + "/tv/" + indice;
            wwrite(arquivo, "modulo", vmodulo, mpathr() + "/tv");
            wwrite(arquivo, "lempresa", vlempresa, mpathr() + "/tv");
            wwrite(arquivo, "cockpit", "", mpathr() + "/tv");
            // Login and password go through Cifra before being written, so the file holds the
            // Cifra output rather than the session values.
            wwrite(arquivo, "login", Cifra(Session("login"), ""), mpathr() + "/tv");
            wwrite(arquivo, "senha", Cifra(Session("senha"), ""), mpathr() + "/tv");

            //link de passagem para login
            var link = vceller + "/modulos_passagem.aspx?" + Strings.Trim(indice.ToString());

            return Json(new
            {
                sucesso = true,
                resultado = link
            });
        }
        



    }
}
