/*
 * Helpers on the shared controller base that fill text and query templates with session and
 * identity values and build user listings. ExpandirMarcadoresFonteAgente and repq both use plain
 * string replacement of #name# markers. The first inserts escaped identity values; the second
 * inserts period dates read from the session keys dt1, dt2, pick1 and pick2. ListaUser collects
 * users into a DataTable from a directory search, an optional external SQL source and the local
 * usuarios table. When the request carries a token query value, it writes a JSON array to the
 * response instead. extrai pulls the first #-delimited name out of a text, and ExecutaSQLScalar
 * runs one statement and reports only success or the error message.
 */
using System;
using System.Data;
using System.DirectoryServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {
        /****************************************************
         *
         * Usado de base para todas as páginas do sistema.
         *
         ***************************************************/

        protected string ExpandirMarcadoresFonteAgente(string texto, string empresa, string projeto, string login, string loginAmigavel, string grupos)
        {
            // Null text is treated as empty, so a string is always returned. Every marker is
            // matched case-insensitively, and every value except the timestamp passes through
            // EscaparSql before insertion.
            string resultado = texto ?? String.Empty;
            // Groups are split on commas, blank entries are dropped, each entry is trimmed and
            // escaped, and the entries are joined with ',' so that a template written as
            // '#grupousuario#' yields a quoted list; for example "a, b,,c" becomes a','b','c,
            // which inside the template's quotes reads 'a','b','c'.
            string gruposFormatado = String.Join("','", (grupos ?? String.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(EscaparSql));

            // #login# cannot match inside #login_amigavel#, because the character after login
            // differs, so the order of these two replacements does not matter.
            resultado = resultado.Replace("#login#", EscaparSql(login), StringComparison.OrdinalIgnoreCase);
            resultado = resultado.Replace("#login_amigavel#", EscaparSql(loginAmigavel), StringComparison.OrdinalIgnoreCase);
            resultado = resultado.Replace("#grupousuario#", gruposFormatado, StringComparison.OrdinalIgnoreCase);
            resultado = resultado.Replace("#perfil#", EscaparSql(ContextManager.GetValue("perfil")), StringComparison.OrdinalIgnoreCase);
            resultado = resultado.Replace("#empresa#", EscaparSql(empresa), StringComparison.OrdinalIgnoreCase);
            resultado = resultado.Replace("#projeto#", EscaparSql(projeto), StringComparison.OrdinalIgnoreCase);
            // The timestamp is local server time in a fixed culture-independent pattern and is not
            // escaped.
            resultado = resultado.Replace("#dataehora#", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), StringComparison.OrdinalIgnoreCase);

            return resultado;
        }


        /// <summary>
        /// Removes every case-sensitive occurrence of parse, then returns the text between the
        /// first # and the next #, using 1-based VB string functions; "parse#abc#rest" gives "abc".
        /// With no #, or with an opening # that has no partner, the cleaned input is returned whole
        /// rather than the partial name.
        /// </summary>
        public string extrai(string k)
        {
            string functionReturnValue = null;
            bool loga = false;
            k = Strings.Replace(k, "parse", "", 1, -1, CompareMethod.Binary);
            functionReturnValue = k;
            {
                var withBlock = new System.Text.StringBuilder();
                int loopTo = Strings.Len(k);
                for (int i = 1; i <= loopTo; i++)
                {
                    // The closing test runs before the append and the opening test after it, so
                    // neither delimiter enters the builder; an empty pair ## returns an empty
                    // string.
                    if (Strings.Mid(k, i, 1) == "#" & loga)
                    {
                        functionReturnValue = withBlock.ToString();
                        return functionReturnValue;
                    }
                    if (loga)
                        withBlock.Append(Strings.Mid(k, i, 1));
                    if (Strings.Mid(k, i, 1) == "#" & !loga)
                        loga = true;
                }
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Fills date markers in str from the session period, formatted by formd. "Integer" strips
        /// slashes from the raw values. "string", also used when formd is blank, reads year-first
        /// month values. "brasileiro" keeps day-first text. "date" and any other value rewrite
        /// dates month-first. Any exception is logged with the posic stage and the partly replaced
        /// str is returned.
        /// </summary>
        public string repq(string str, string formd)
        {
            // posic labels the stage reached so the catch block can report where a failure
            // happened; its values are labels, not an ascending sequence.
            int posic = 0;
            try
            {
                // Blank or whitespace-only input returns an empty string, not the original text.
                if (string.IsNullOrEmpty(Strings.Trim(str)))
                    return "";
                string dataInicial, dataFinal, listadatas;
                var dt = new DateTime();
                posic = 1;
                string data1;
                // _formato is read with readap for the current module and only matters in string
                // mode, where the value date switches the #dtl1# and #dtl2# output from day-first
                // to month-first.
                string _formato = readap("formato", Session("modulo"), "");
                if (string.IsNullOrEmpty(Strings.Trim(formd)))
                    formd = "string";
                dataInicial = "";
                dataFinal = "";
                if (formd == "Integer")
                {
                    try
                    {
                        // In Integer mode dt1 only loses its slashes; a failure reading it is
                        // swallowed and leaves dataInicial empty.
                        dataInicial = Session("dt1").Replace("/", "");
                    }
                    catch
                    {
                    }
                }
                else
                {
                    string argcontext = "dt1";
                    try
                    {
                        dataInicial = Session(argcontext);
                    }
                    catch
                    {
                    }

                    // For brasileiro and date, a pick1 value that Information.IsDate accepts takes
                    // precedence over dt1.
                    if ((Strings.Trim(formd) == "brasileiro") | (Strings.Trim(formd) == "date"))
                    {
                        if (Information.IsDate(Session("pick1")))
                            dataInicial = Session("pick1");
                    }

                    posic = 11;
                    if (Strings.Trim(formd) != "string")
                    {
                        // In the non-string, non-Integer modes, an empty start date ends the
                        // method at once and returns str with no marker replaced.
                        if (string.IsNullOrEmpty(Strings.Trim(dataInicial)))
                            return str;
                        // DateTime.Parse follows the current culture. Outside brasileiro the date
                        // is rewritten month-first without zero padding, so day 5 of month 3
                        // becomes 3/5/yyyy.
                        dt = DateTime.Parse(dataInicial);
                        if (Strings.Trim(formd) != "brasileiro")
                            dataInicial = dt.Month.ToString() + "/" + dt.Day.ToString() + "/" + dt.Year.ToString();
                    }
                    else if (_formato != "date")
                    {
                        // In string mode dt1 is read as the year in characters 1-4 and the month
                        // in characters 5-6, and #dtl1# becomes the first day of that month,
                        // day-first; a value starting yyyy03 gives 01/03/yyyy.
                        str = str.Replace("#dtl1#", "01" + "/" + Strings.Mid(Session("dt1"), 5, 2) + "/" + Strings.Mid(Session("dt1"), 1, 4));
                    }
                    else
                    {
                        // With _formato set to date, the same first-of-month value is written
                        // month-first, so the example above gives 03/01/yyyy.
                        str = str.Replace("#dtl1#", Strings.Mid(Session("dt1"), 5, 2) + "/01" + "/" + Strings.Mid(Session("dt1"), 1, 4));
                    }
                }

                posic = 2;
                if (formd == "Integer")
                {
                    // This read has no local try, so a failure here reaches the outer handler and
                    // is logged with posic 2.
                    dataFinal = Session("dt2").Replace("/", "");
                }
                else
                {
                    dataFinal = Session("dt2");
                    // pick2 replaces dt2 only when pick2 itself passes IsDate, independently of
                    // whether pick1 was used.
                    if ((Strings.Trim(formd) == "brasileiro" | Strings.Trim(formd) == "date") & Information.IsDate(Session("pick2")))
                        dataFinal = Session("pick2");

                    posic = 3;
                    if (formd != "string")
                    {
                        // A blank end date also returns early; in these modes no replacement has
                        // happened yet, so str comes back unchanged.
                        if (string.IsNullOrEmpty(Strings.Trim(dataFinal)))
                            return str;
                        var dt2 = Convert.ToDateTime(dataFinal);
                        if (formd != "brasileiro")
                            dataFinal = dt2.Month.ToString() + "/" + dt2.Day.ToString() + "/" + dt2.Year.ToString();
                    }
                    else
                    {
                        // The month end is found by trying days 31, 30, 29 and 28 in turn and
                        // keeping the first that Information.IsDate accepts under the current
                        // culture. Month 04 therefore ends on 30, and month 02 ends on 29 or 28
                        // depending on the year. If none passes, the 28 candidate is kept.
                        listadatas = "31" + "/" + Strings.Mid(Session("dt2"), 5, 2) + "/" + Strings.Mid(Session("dt2"), 1, 4);
                        if (!Information.IsDate(listadatas))
                            listadatas = "30" + "/" + Strings.Mid(Session("dt2"), 5, 2) + "/" + Strings.Mid(Session("dt2"), 1, 4);
                        if (!Information.IsDate(listadatas))
                            listadatas = "29" + "/" + Strings.Mid(Session("dt2"), 5, 2) + "/" + Strings.Mid(Session("dt2"), 1, 4);
                        if (!Information.IsDate(listadatas))
                            listadatas = "28" + "/" + Strings.Mid(Session("dt2"), 5, 2) + "/" + Strings.Mid(Session("dt2"), 1, 4);
                        if (_formato == "date" & formd != "brasileiro" & formd != "String")
                            listadatas = Strings.Mid(listadatas, 4, 3) + Strings.Mid(listadatas, 1, 3) + Strings.Mid(listadatas, 7, 4);
                        str = str.Replace("#dtl2#", listadatas);
                    }
                }

                posic = 4;
                // #listbox# receives the start value as already formatted for the mode, which in
                // string mode is the raw dt1 session text.
                str = str.Replace("#listbox#", dataInicial);
                if (formd != "string")
                {
                    // Outside string mode, the first and last day of dt's month are built
                    // day-first with an unpadded month, and the last day is found by the same
                    // 31-to-28 probing.
                    data1 = "01" + "/" + dt.Month.ToString() + "/" + dt.Year.ToString();
                    listadatas = "31" + "/" + dt.Month.ToString() + "/" + dt.Year.ToString();
                    if (!Information.IsDate(listadatas))
                        listadatas = "30" + "/" + dt.Month.ToString() + "/" + dt.Year.ToString();
                    if (!Information.IsDate(listadatas))
                        listadatas = "29" + "/" + dt.Month.ToString() + "/" + dt.Year.ToString();
                    if (!Information.IsDate(listadatas))
                        listadatas = "28" + "/" + dt.Month.ToString() + "/" + dt.Year.ToString();
                    if (formd != "brasileiro")
                    {
                        // Except in brasileiro, both bounds are rebuilt month-first, taking the
                        // two-digit day from the front of the day-first text; 30/4/yyyy becomes
                        // 4/30/yyyy.
                        listadatas = dt.Month.ToString() + "/" + Strings.Mid(listadatas, 1, 2) + "/" + dt.Year.ToString();
                        data1 = dt.Month.ToString() + "/" + Strings.Mid(data1, 1, 2) + "/" + dt.Year.ToString();
                    }

                    posic = 55;
                    str = str.Replace("#dt_inicio#", data1);
                    str = str.Replace("#dt_fim#", listadatas);
                    // #dt_inicios# and #dt_fims# are compact yyyyMMdd forms with month and day
                    // padded to two digits, so month 4 day 1 gives yyyy0401. Each is replaced only
                    // if its source text passes IsDate.
                    if (Information.IsDate(data1))
                    {
                        string anita = Convert.ToDateTime(data1).Year.ToString();
                        string mesitan = Convert.ToDateTime(data1).Month.ToString();
                        string diaita = Convert.ToDateTime(data1).Day.ToString();
                        if (Strings.Len(mesitan) < 2)
                            mesitan = "0" + mesitan;
                        if (Strings.Len(diaita) < 2)
                            diaita = "0" + diaita;
                        str = str.Replace("#dt_inicios#", anita + mesitan + diaita);
                    }

                    if (Information.IsDate(listadatas))
                    {
                        string anit = Convert.ToDateTime(listadatas).Year.ToString();
                        string mesit = Convert.ToDateTime(listadatas).Month.ToString();
                        string diait = Convert.ToDateTime(listadatas).Day.ToString();
                        if (Strings.Len(mesit) < 2)
                            mesit = "0" + mesit;
                        if (Strings.Len(diait) < 2)
                            diait = "0" + diait;
                        str = str.Replace("#dt_fims#", anit + mesit + diait);
                    }

                    // #mes# receives the unpadded month of dt, and only when the raw dt1 session
                    // value is itself a date.
                    if (Information.IsDate(Session("dt1")) && str.IndexOf("#mes#") >= 0)
                        str = str.Replace("#mes#", dt.Month.ToString());
                }

                posic = 6;
                // The compact #dt1s# and #dt2s# forms are computed only when the template contains
                // one of them; the search is case-sensitive.
                if (Strings.InStr(str, "#dt1s#", CompareMethod.Binary) > 0 || Strings.InStr(str, "#dt2s#", CompareMethod.Binary) > 0)
                {
                    string dt1s = "";
                    string dt2s = "";
                    // pick1 and pick2 are used as a pair only when pick1 is a date in brasileiro
                    // or date mode; otherwise both values come from dt1 and dt2.
                    if (Strings.Trim(formd) == "brasileiro" || Strings.Trim(formd) == "date")
                    {
                        if (Information.IsDate(Session("pick1")))
                        {
                            dt1s = Session("pick1");
                            dt2s = Session("pick2");
                        }
                        else
                        {
                            dt1s = Session("dt1");
                            dt2s = Session("dt2");
                        }
                    }
                    else
                    {
                        dt1s = Session("dt1");
                        dt2s = Session("dt2");
                    }

                    // The start form is written when dataInicial passes IsDate, and the value
                    // converted is dt1s; a conversion failure goes to the outer catch with posic
                    // 6.
                    if (Information.IsDate(dataInicial))
                    {
                        dt = Convert.ToDateTime(dt1s);
                        string anit = dt.Year.ToString();
                        string mesit = dt.Month.ToString();
                        string diait = dt.Day.ToString();
                        if (Strings.Len(mesit) < 2)
                            mesit = "0" + mesit;
                        if (Strings.Len(diait) < 2)
                            diait = "0" + diait;
                        str = str.Replace("#dt1s#", anit + mesit + diait);
                        grava_log("dt1s", str, dataInicial, 0);
                    }

                    if (Information.IsDate(dt2s))
                    {
                        var dt2 = Convert.ToDateTime(dt2s);
                        string anit = dt2.Year.ToString();
                        string mesit = dt2.Month.ToString();
                        string diait = dt2.Day.ToString();
                        if (Strings.Len(mesit) < 2)
                            mesit = "0" + mesit;
                        if (Strings.Len(diait) < 2)
                            diait = "0" + diait;
                        str = str.Replace("#dt2s#", anit + mesit + diait);
                    }

                    // This log entry is written whenever the block runs, even when dt2s was not a
                    // date and nothing was replaced.
                    grava_log("dt2s", str, dt2s, 0);
                }

                posic = 7;
                // The plain #dt1# and #dt2# markers take the mode-formatted start and end values,
                // which in string mode are the raw session texts.
                str = str.Replace("#dt1#", dataInicial);
                str = str.Replace("#dt2#", dataFinal);
            }
            catch (Exception ex)
            {
                // Errors are not rethrown: the log records the stage, and the caller receives str
                // with whatever replacements finished before the failure.
                grava_log("erro repq-data, posic: " + posic.ToString(), ex.Message, "", 0);
            }

            return str;
        }

        /// <summary>
        /// Runs sql once on a SqliteConnection built from constring and reports the outcome as
        /// text. Success gives an empty string, any failure gives the exception message, and a
        /// blank sql gives a fixed Portuguese notice. The scalar value is discarded, so callers can
        /// only test for an empty result.
        /// </summary>
        public string ExecutaSQLScalar(string sql, string constring, string tipo2)
        {
            if (string.IsNullOrEmpty(Strings.Trim(sql)))
            {
                return "Nenhuma query informada!";
            }
            try
            {
                using (var conn = new SqliteConnection(constring))
                {
                    conn.Open();
                    using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                    {
                        cmd.ExecuteScalar();
                        return "";
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }



        /// <summary>
        /// Builds the user list for vempresa from a directory search, then an external SQL source,
        /// then the local usuarios table. A successful directory search returns at once and skips
        /// the other two sources. When the request has a non-blank token query value, local rows
        /// are written as JSON to the response and null is returned instead of the table.
        /// </summary>
        public DataTable ListaUser(string vempresa, string login, bool incluirSenha = false)
        {
            // A null company becomes empty so that the later concatenations and comparisons work
            // on a string.
            vempresa ??= string.Empty;

            string response = "";
            // A non-blank token starts a JSON array in response. Only local usuarios rows are
            // appended to it; directory and external rows still go to the table.
            if (Strings.Trim(Request.Query["token"]) != "")
                response = "[";

            // Rows are filled by position, so the first seven columns must keep this order; Senha,
            // when requested, is addressed by name.
            var dt = new DataTable();
            dt.Columns.Add("Nome");
            dt.Columns.Add("Nome Amigável");
            dt.Columns.Add("Tipo");
            dt.Columns.Add("Empresa");
            // The fifth column is titled Servidor when a licensing file for the context's cnpj
            // exists and Aceite otherwise. Every source fills it with the user's _primacesso value
            // from config.ini.
            if (System.IO.File.Exists(mpathr() + "/licenciamento_" + ContextManager.GetValue("cnpj") + ".dll"))
                dt.Columns.Add("Servidor");
            else
                dt.Columns.Add("Aceite");
            dt.Columns.Add("WhatsApp");
            dt.Columns.Add("Email");
            if (incluirSenha)
                dt.Columns.Add("Senha");

            string paramempresa = "";
            // The domain is read from config.ini with cread and passed through decifrar; the
            // directory branch runs only on Windows and only when that value is non-empty.
            string dominioAd = decifrar(Strings.Trim(cread(mpathr() + "/config.ini", "dominio_ad", "", 0)), false);
            if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(dominioAd))
            {
                try
                {
                    string domainAndUsername = dominioAd;
                    string LDAPAddress = "LDAP://";
                    if (string.IsNullOrEmpty(domainAndUsername))
                    {
                        domainAndUsername = System.Environment.UserDomainName;
                    }
                    DirectoryEntry entry = new DirectoryEntry(LDAPAddress + domainAndUsername);
                    // The filter selects person user objects, sorted by sAMAccountName, which
                    // becomes the login in column 0.
                    DirectorySearcher Searcher = new DirectorySearcher(entry, "(&(objectClass=user)(objectCategory=person))");
                    Searcher.PropertiesToLoad.Add("cn");
                    Searcher.PropertiesToLoad.Add("userPrincipalName");
                    Searcher.PropertiesToLoad.Add("sAMAccountName");
                    Searcher.PropertiesToLoad.Add("mail");

                    Searcher.Sort.PropertyName = "sAMAccountName";
                    string caminho = mpathr() + "/" + vempresa;
                    foreach (SearchResult result in Searcher.FindAll())
                    {
                        // Indexing [0] expects every result to carry sAMAccountName. A result
                        // without it throws, and the catch below turns that into an on-page error
                        // and moves on to the other sources.
                        string guilutente = result.Properties["sAMAccountName"][0].ToString();
                        if (guilutente != null && guilutente != "")
                        {
                            string staip = "";
                            // Role text maps in steps: true or sim gives Administrador and
                            // anything else gives Cliente, then criador and usuario override that.
                            // The comparisons are case-sensitive. For example, adm criador first
                            // becomes Cliente, then Criador.
                            string adm = Strings.Trim(readu("adm", guilutente));
                            if (!string.IsNullOrEmpty(Strings.Trim(adm)))
                                staip = adm;
                            if ((adm == "true" | adm == "sim"))
                                staip = "Administrador";
                            else
                                staip = "Cliente";
                            if (adm == "criador")
                                staip = "Criador";
                            if (adm == "usuario")
                                staip = "Gerenciar Usuário";
                            // Friendly name, WhatsApp and email are read per login with readu and
                            // passed through decifrar before display.
                            string amigavel = decifrar(Strings.Trim(readu("amigavel", guilutente)), false);
                            string mobile = decifrar(Strings.Trim(readu("whatsapp", guilutente)), false);
                            string email = decifrar(Strings.Trim(readu("email", guilutente)), false);
                            string prima = cread(mpathr() + "/config.ini", guilutente + "_primacesso", "", 0);
                            DataRow workRow = dt.NewRow();
                            workRow[0] = guilutente;
                            workRow[1] = amigavel;
                            workRow[2] = staip;
                            // Directory rows are all labelled with the requested company, with no
                            // per-user company check.
                            workRow[3] = vempresa;
                            workRow[4] = prima;
                            workRow[5] = mobile;
                            workRow[6] = email;
                            if (incluirSenha)
                                workRow["Senha"] = decifrar(Strings.Trim(readu("pass", guilutente)), false);
                            dt.Rows.Add(workRow);
                        }
                    }
                    // Returning here means that once the directory search succeeds, external and
                    // local users are not added and the token JSON is not written.
                    return dt;
                }
                catch (Exception ex)
                {
                    // A directory failure is shown through ViewBag, and the method continues with
                    // the external and local sources, keeping any directory rows already added.
                    ViewBag.limiteInnerText = "Erro ao conectar no AD: " + ex.Message;
                    ViewBag.limiteVisible = true;
                }
            }

            string sqlext = obtem_externo("sql_externocad", vempresa);
            string connstringext = obtem_externo("conexao_externo", vempresa);
            string tipoext = obtem_externo("tipo_externo", vempresa);
            int w = 0;
            bool procura = true;
            // The external source is used only when its query, connection string and type are all
            // non-blank; delete buttons are hidden while it supplies users.
            if (!string.IsNullOrEmpty(Strings.Trim(sqlext)) & !string.IsNullOrEmpty(Strings.Trim(connstringext)) & !string.IsNullOrEmpty(Strings.Trim(tipoext)))
            {
                ViewBag.btnExcluircliVisible = false;
                ViewBag.btnExcluiradmVisible = false;
                // #login# and #senha# in the external query take the current context values with
                // single quotes doubled; a null context value removes the marker.
                sqlext = sqlext.Replace("#login#", ContextManager.GetValue("login")?.Replace("'", "''"));
                sqlext = sqlext.Replace("#senha#", ContextManager.GetValue("senha")?.Replace("'", "''"));
                // The literal path inside the connection string is replaced with mpathr(), so the
                // external connection can point inside that folder.
                DataTable dtext = ExecutaSQLDataTable(sqlext, connstringext.Replace("path", mpathr()), tipoext, "", "");
                if (dtext != null)
                    for (int f = 0, loopTo = dtext.Rows.Count - 1; f <= loopTo; f++)
                    {
                        string usuarioext = Strings.Trim(dtext.Rows[f]["login"].ToString());
                        string admRaw = Strings.Trim(dtext.Rows[f]["adm"].ToString());

                        string admcol;
                        // External role text is matched case-insensitively and accepts more
                        // aliases than the other mappings; anything unrecognised, including blank,
                        // becomes Cliente.
                        switch (admRaw.ToLowerInvariant())
                        {
                            case "true":
                            case "sim":
                            case "administrador":
                                admcol = "Administrador";
                                break;
                            case "criador":
                                admcol = "Criador";
                                break;
                            case "usuario":
                            case "gerenciar usuario":
                            case "gerencia usuarios":
                                admcol = "Gerenciar Usuário";
                                break;
                            default:
                                admcol = "Cliente";
                                break;
                        }

                        string nomeamigavel = "";
                        // The nomeamigavel column is optional; when it is missing or blank, the
                        // friendly name falls back to readu through decifrar.
                        if (dtext.Columns.Contains("nomeamigavel"))
                            nomeamigavel = Strings.Trim(dtext.Rows[f]["nomeamigavel"].ToString());
                        if (string.IsNullOrEmpty(nomeamigavel))
                            nomeamigavel = decifrar(Strings.Trim(readu("amigavel", usuarioext)), false);
                        if (!string.IsNullOrEmpty(Strings.Trim(usuarioext)))
                        {
                            DataRow workRow = dt.NewRow();
                            try
                            {
                                // With a specific company selected, rows from another company are
                                // skipped. If the source has no empresa column, the exception is
                                // swallowed and the row is kept with an empty company.
                                string empresaExt = Strings.Trim(dtext.Rows[f]["empresa"].ToString());
                                if (vempresa != "Selecione uma empresa" && vempresa != empresaExt)
                                    continue;
                                workRow[3] = empresaExt;
                            }
                            catch (Exception)
                            {
                            }

                            string whatsapp = decifrar(Strings.Trim(readu("whatsapp", usuarioext)), false);
                            string email = decifrar(Strings.Trim(readu("email", usuarioext)), false);
                            string primaacesso = cread(mpathr() + "/config.ini", usuarioext + "_primacesso", "", 0);
                            workRow[0] = usuarioext;
                            workRow[1] = nomeamigavel;
                            workRow[2] = admcol;
                            workRow[4] = primaacesso;
                            workRow[5] = whatsapp;
                            workRow[6] = email;
                            if (incluirSenha)
                            {
                                // The password comes from the external pass column when that
                                // column exists, otherwise from readu, and passes through decifrar
                                // either way.
                                string senhaext = dtext.Columns.Contains("pass") ? (dtext.Rows[f]["pass"]?.ToString() ?? "") : readu("pass", usuarioext);
                                workRow["Senha"] = decifrar(Strings.Trim(senhaext), false);
                            }
                            dt.Rows.Add(workRow);
                        }
                    }
            }

            // cumulativo must equal the exact lowercase text true, so the default False or a
            // capitalised True does not turn it on.
            string cumulativo = cread(mpathr() + "/config.ini", "bcumulativo", "False", 0);
            if (procura || cumulativo == "true")
            {
                if (vempresa != "Selecione uma empresa")
                {
                    // With a specific company selected, local non-multi rows must match that
                    // company or have an empty one; the name is embedded with single quotes
                    // doubled.
                    paramempresa = " and (empresa='" + vempresa.Replace("'", "''") + "' or empresa='')";
                }

                // Multi-company users are read without the company filter and are always shown
                // with Multi-empresa as their company.
                string sqlln = "Select * from usuarios where multi = 'True'";
                var dtln = ExecutaSQLDataTable(sqlln, fconexaou(), "sqlite", "", "");
                for (int j = 0, loopTo1 = (dtln?.Rows.Count ?? 0) - 1; j <= loopTo1; j++)
                {
                    string userln = decifrar(dtln?.Rows[j]["usuario"].ToString() ?? "", false);
                    if (!string.IsNullOrEmpty(Strings.Trim(userln)))
                    {
                        string empresaln = decifrar(dtln?.Rows[j]["empresa"].ToString() ?? "", false);
                        empresaln = "Multi-empresa";

                        string dir_empresaln = mpathr() + "/" + vempresa;
                        string staipln = "";
                        string admln = dtln?.Rows[j]["adm"].ToString() ?? "";
                        if (!string.IsNullOrEmpty(Strings.Trim(admln)))
                            staipln = admln;

                        if ((admln == "true" | admln == "sim"))
                            staipln = "Administrador";
                        else
                            staipln = "Cliente";
                        if (admln == "criador")
                            staipln = "Criador";
                        if (admln == "usuario")
                            staipln = "Gerenciar Usuário";

                        string amigavelln = decifrar(dtln?.Rows[j]["amigavel"].ToString() ?? "", false);
                        string primacessoln = cread(mpathr() + "/config.ini", userln + "_primacesso", "", 0);
                        string criadorln = dtln?.Rows[j]["ucriador"].ToString() ?? "";
                        string whatsappln = dtln?.Rows[j]["whatsapp"].ToString() ?? "";
                        string emailln = dtln?.Rows[j]["email"].ToString() ?? "";
                        // A row is hidden only when all three hold: it has a creator and is not
                        // the current user, it is an administrator, and its creator is not the
                        // current user while the current login is neither adm nor master. So
                        // administrators created by someone else stay visible only to their
                        // creator and to those two logins.
                        if (!(!string.IsNullOrEmpty(criadorln) & userln != ContextManager.GetValue("login")) || !(admln == "true" | admln == "sim") || !(criadorln != ContextManager.GetValue("login") & ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master"))
                        {
                            // A viewer whose context adm value is usuario sees only Cliente rows
                            // that have a creator; all other viewers pass this check.
                            if (!(ContextManager.GetValue("adm") == "usuario") || !(string.IsNullOrEmpty(criadorln) | staipln != "Cliente"))
                            {
                                if (Strings.Trim(Request.Query["token"]) != "")
                                {
                                    // JSON entries carry company, login and friendly name, joined
                                    // by commas; the first entry is detected by response still
                                    // holding only the opening bracket.
                                    response += (response == "[" ? "" : ",") + Newtonsoft.Json.JsonConvert.SerializeObject(new { empresa = empresaln, login = userln, name = amigavelln });
                                }
                                else
                                {
                                    var workRow = dt.NewRow();
                                    workRow[0] = userln;
                                    workRow[1] = decifrar(amigavelln, false);
                                    workRow[2] = staipln;
                                    workRow[3] = empresaln;
                                    workRow[4] = primacessoln;
                                    workRow[5] = whatsappln;
                                    workRow[6] = emailln;
                                    if (incluirSenha)
                                        workRow["Senha"] = decifrar(dtln?.Rows[j]["pass"]?.ToString() ?? "", false);
                                    dt.Rows.Add(workRow);
                                    w = w + 1;
                                }
                            }
                        }
                    }
                }


                // In cumulative mode with an external source configured, local non-multi rows
                // whose pass is empty are excluded.
                if (cumulativo == "true" && (!string.IsNullOrEmpty(Strings.Trim(sqlext)) & !string.IsNullOrEmpty(Strings.Trim(connstringext)) & !string.IsNullOrEmpty(Strings.Trim(tipoext))))
                    paramempresa = paramempresa + " and pass<>''";
                sqlln = "Select * from usuarios where multi <> 'True'" + paramempresa;
                dtln = ExecutaSQLDataTable(sqlln, fconexaou(), "sqlite", "", "");
                for (int j = 0, loopTo2 = (dtln?.Rows.Count ?? 0) - 1; j <= loopTo2; j++)
                {
                    string userln = decifrar(dtln?.Rows[j]["usuario"].ToString() ?? "", false);
                    if (!string.IsNullOrEmpty(Strings.Trim(userln)))
                    {
                        string empresaln = decifrar(dtln?.Rows[j]["empresa"].ToString() ?? "", false);
                        string dir_empresaln = mpathr() + "/" + vempresa;
                        string staipln = "";
                        string admln = dtln?.Rows[j]["adm"].ToString() ?? "";
                        if (!string.IsNullOrEmpty(Strings.Trim(admln)))
                            staipln = admln;

                        if ((admln == "true" | admln == "sim"))
                            staipln = "Administrador";
                        else
                            staipln = "Cliente";
                        if (admln == "criador")
                            staipln = "Criador";
                        if (admln == "usuario")
                            staipln = "Gerenciar Usuário";

                        string amigavelln = decifrar(dtln?.Rows[j]["amigavel"].ToString() ?? "", false);
                        string whatsappln = dtln?.Rows[j]["whatsapp"].ToString() ?? "";
                        string emailln = dtln?.Rows[j]["email"].ToString() ?? "";
                        string inativoln = decifrar(dtln?.Rows[j]["inativo"].ToString() ?? "", false);
                        string inativodesc = "";
                        // Only this second pass marks inactive users, appending (inativo) to the
                        // login shown in the table; the JSON entry uses the bare login.
                        if (inativoln == "true")
                            inativodesc = " (inativo)";
                        string primacessoln = cread(mpathr() + "/config.ini", userln + "_primacesso", "", 0);
                        string criadorln = dtln?.Rows[j]["ucriador"].ToString() ?? "";
                        if (!(!string.IsNullOrEmpty(criadorln) & userln != ContextManager.GetValue("login")) || !(admln == "true" | admln == "sim") || !(criadorln != ContextManager.GetValue("login") & ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master"))
                        {
                            if (!(ContextManager.GetValue("adm") == "usuario") || !(string.IsNullOrEmpty(criadorln) | staipln != "Cliente"))
                            {
                                if (Strings.Trim(Request.Query["token"]) != "")
                                {
                                    response += (response == "[" ? "" : ",") + Newtonsoft.Json.JsonConvert.SerializeObject(new { empresa = empresaln, login = userln, name = amigavelln });
                                }
                                else
                                {
                                    var workRow = dt.NewRow();
                                    workRow[0] = userln + inativodesc;
                                    workRow[1] = decifrar(amigavelln, false);
                                    workRow[2] = staipln;
                                    workRow[3] = empresaln;
                                    workRow[4] = primacessoln;
                                    workRow[5] = whatsappln;
                                    workRow[6] = emailln;
                                    if (incluirSenha)
                                        workRow["Senha"] = decifrar(dtln?.Rows[j]["pass"]?.ToString() ?? "", false);
                                    dt.Rows.Add(workRow);
                                    w = w + 1;
                                }
                            }
                        }
                    }
                }
            }

            // In token mode the array is closed, the response is cleared and given a JSON content
            // type, and the text goes to respwrite. Null is returned, so callers must not treat
            // the result as a table.
            if (Strings.Trim(Request.Query["token"]) != "")
            {
                response += "]";
                Response.Clear();
                Response.ContentType = "application/json; charset=utf-8";
                respwrite(response, false);
                return null;
            }

            return dt;
        }


    }
}
