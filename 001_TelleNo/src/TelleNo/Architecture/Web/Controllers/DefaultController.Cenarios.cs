/*
 * Manages the scenarios ("cenarios") and application settings of the current company and module.
 * Endpoints create, delete and flag scenarios, copy an application to another company or module,
 * save its settings, layout and memo files, and store uploaded images in the aplicativos table.
 * Company, module and login come mostly from the ContextManager keys "lempresa", "modulo" and
 * "login", and some endpoints read Session instead, so a request must arrive with these set. SQL
 * is built by concatenating values escaped with sqltexto and is run against the connections from
 * fconexaocen, fconexaoap or fconexaodic. Callers treat any non-empty string returned by the
 * scalar helpers as an error message.
 */
using DevExtreme.AspNet.Mvc;

using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultController : BaseController
    {


        /// <summary>
        /// Creates a scenario for the current company and module. It rejects the name "padrao",
        /// refuses a name that already exists, inserts the row with the caller as creator, makes it
        /// the current scenario in the context, and then rebuilds the list of scenarios the caller
        /// can see.
        /// </summary>
        [HttpPost]
        public IActionResult criar([FromBody] CenInput vdeletar)
        {
            // The comparison is exact and case-sensitive. The duplicate query below is the one
            // that ignores case and surrounding spaces.
            if (vdeletar.cenario == "padrao")
            {
                return Json(new { success = false, message = "Cenário padrão não pode ser criado!" });
            }
            string cenario = vdeletar.cenario;

            // Missing context values become empty strings, so the queries then match rows whose
            // empresa or modulo are empty instead of failing.
            string vlogin = ContextManager.GetValue("login") ?? string.Empty;
            string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // Names are compared after lower() and trim(), so an existing " Vendas " blocks a new
            // "vendas". When the query returns null, `?.Rows.Count > 0` is false and creation goes
            // ahead.
            if (ExecutaSQLDataTable("Select criador from cenarios where empresa='" + sqltexto(empresa) + "' and modulo='" + sqltexto(modulo) + "' and lower(trim(coalesce(cenario,'')))=lower(trim('" + sqltexto(cenario) + "'))", fconexaocen(), "sqlite")?.Rows.Count > 0)
                return Json(new { success = false, message = "Cenário já existe!" });

            // A new scenario starts with ngrafico and publico both set to "nao", and the current
            // login is stored as its creator.
            string proc = "Insert into cenarios (empresa, modulo, cenario, criador, ngrafico, publico) values ('" + sqltexto(empresa) + "','" + sqltexto(modulo) + "','" + sqltexto(cenario) + "','" + sqltexto(vlogin) + "','nao','nao')";
            string erroc = ExecutaSQLScalar(proc, fconexaocen(), "sqlite");

            // Any error text from the insert, whatever its cause, is reported to the client as
            // "already exists".
            if (erroc != "")
            {
                return Json(new { success = false, message = "Cenário já existe!" });
            }


            // Stores the new name as the current scenario and sets cenarionovo to "sim" for code
            // that reads these context keys later.
            ContextManager.SetValue("cenario", cenario);
            ContextManager.SetValue("cenarionovo", "sim");

            // This table lists the scenarios the user can see, with columns for name, public flag,
            // the user's default mark, chart flag and creator. It is placed in ViewBag.TableData.
            // The JSON reply carries only success.
            DataTable dt = new DataTable();
            dt.Columns.Add("cenario", typeof(string));
            dt.Columns.Add("tipo", typeof(string));
            dt.Columns.Add("padrao", typeof(string)); // marca o default do usuário
            dt.Columns.Add("ngrafico", typeof(string));
            dt.Columns.Add("criador", typeof(string));

            // Reads the key "{login}_{modulo}_padrao" from config.ini, which is the same key
            // tornarpadrao writes. For example, login "ana" and module "vendas" give
            // "ana_vendas_padrao".
            string? cenadmin = cread("config.ini", vlogin + "_" + modulo + "_padrao", "padrao", 0);
            string wlogin = "";

            // The logins adm and master see every scenario of the module. Any other user sees
            // their own scenarios plus the public ones.
            if (vlogin != "adm" && vlogin != "master")
            {
                //adiciona visualiza meus + do admin
                wlogin = " and (criador = '" + sqltexto(vlogin) + "' or publico = 'sim')";

            }

            DataTable dts = ExecutaSQLDataTable("Select * from cenarios where empresa='" + sqltexto(empresa) + "' and modulo='" + sqltexto(modulo) + "'" + wlogin, fconexaocen(),"sqlite");
            if (dts != null)
            { //inseri dados
                bool bpadrao = false;
                for (var i = 0; i <= dts.Rows.Count - 1; i++)
                {
                    string cen = snull(dts.Rows[i]["cenario"], "");
                    string ngrafico = snull(dts.Rows[i]["ngrafico"], "");
                    if (cen == "padrao")
                    {
                        // Records that a stored "padrao" row exists, so the synthetic default row
                        // is added further down only when none was found.
                        bpadrao = true;
                    }

                    string tipo = "";
                    // tipo becomes "sim" whenever sbool accepts the publico text of the row.
                    if (sbool(dts.Rows[i]["publico"].ToString()))
                    {
                        tipo = "sim";
                    }

                    string padrao = "";
                    // A row is marked as the user's default when it equals the configured name, or
                    // when nothing is configured and the row is "padrao". With cenadmin "" and
                    // rows "padrao" and "q1", only "padrao" is marked. When cread returns null, no
                    // stored row is marked.
                    if (cenadmin == cen || (cenadmin == "" && cen == "padrao"))
                    {
                        padrao = "sim";
                    }

                    DataRow dr = dt.NewRow();
                    dr[0] = cen;
                    dr[1] = tipo;
                    dr[2] = padrao;
                    dr[3] = ngrafico;
                    dr[4] = snull(dts.Rows[i]["criador"], "");
                    dt.Rows.Add(dr);
                }
                // When no visible row is named "padrao", a synthetic one marked as default is
                // appended. The list therefore always offers the default scenario, even if a
                // stored row was already marked as default.
                if (!bpadrao)
                {
                    DataRow dr = dt.NewRow();
                    dr[0] = "padrao";
                    dr[1] = "";
                    dr[2] = "sim";
                    dr[3] = "";
                    dt.Rows.Add(dr);
                }
            }
            else
            {
                // The same synthetic default row is the whole list when the query returned null.
                DataRow dr = dt.NewRow();
                dr[0] = "padrao";
                dr[1] = "";
                dr[2] = "sim";
                dr[3] = "";
                dt.Rows.Add(dr);
            }
            ViewBag.TableData = dt;

            return Json(new { success = true });
        }

        /// <summary>
        /// Deletes a scenario of the current company and module, after first resetting the current
        /// scenario to "padrao".
        /// </summary>
        [HttpPost]
        public IActionResult deletar([FromBody] CenInput vdeletar)
        {

            // The default scenario can be deleted only when Session("adm") is "sim".
            if (vdeletar.cenario == "padrao" && Session("adm") != "sim")
            {
                return Json(new { success = false, message = "Cenário padrão não pode ser excluído!" });
            }
            // A request flagged with adm = "sim" is accepted only from the logins adm or master.
            if (vdeletar.adm == "sim" ) {
                string vlogin = ContextManager.GetValue("login") ?? string.Empty;
                if (vlogin != "adm" && vlogin != "master"){
                    return Json(new { success = false, message = "Somente usuário Admin pode deletar este cenário!" });
                }
            }

            // The reset happens before the delete runs, whether or not the delete matches any row.
            ContextManager.SetValue("cenario", "padrao");

            string cenario = vdeletar.cenario;
            string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            string ulogin = ContextManager.GetValue("login") ?? string.Empty;
            // Users who are not adm or master, and whose session adm is not "sim", get an extra
            // filter on creator. Deleting someone else's scenario then affects no row, yet the
            // method still returns success.
            string wcriador = (ulogin != "adm" && ulogin != "master" && Session("adm") != "sim") ? " and criador='" + sqltexto(ulogin) + "'" : "";
            string pro = "Delete from cenarios where empresa='" + sqltexto(empresa) + "' and modulo='" + sqltexto(modulo) + "' and cenario='" + sqltexto(cenario) + "'" + wcriador;
            string erro = ExecutaSQLScalar(pro, fconexaocen(), "sqlite");

            return Json(new { success = true });
        }
        //Culture
        protected void SetCulture(string name, string locale)
        {
            // UI culture (resource lookup) comes from name, and formatting culture comes from
            // locale. Both apply to the current thread only. An unknown culture name makes the
            // CultureInfo constructor throw CultureNotFoundException.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(name);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(locale);
        }


        //seta grafico no cenário
        [HttpPost]
        public IActionResult mgrafico([FromBody] CenInput vdeletar)
        {
            // Toggles the chart flag of a scenario. A request ngrafico of "sim" is stored as
            // "nao", and any other value, null included, is stored as "sim".
            string cenario = vdeletar.cenario;

            string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            string vlogin = ContextManager.GetValue("login") ?? string.Empty;
            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            string ng = "sim";
            if (vdeletar.ngrafico == "sim")
            {
                ng = "nao";
            }
            bool bexec = ExecutaSQLDataTable("Select * from cenarios where empresa='" + sqltexto(empresa) + "' and modulo='" + sqltexto(modulo) + "' and cenario='" + sqltexto(cenario) + "'", fconexaocen(), "sqlite") != null;
            if (bexec)
            {
                string pro = "Update cenarios set ngrafico='" + ng + "' where empresa='" + sqltexto(empresa) + "' and modulo='" + sqltexto(modulo) + "' and cenario='" + sqltexto(cenario) + "'";

                string erro = ExecutaSQLScalar(pro, fconexaocen(), "sqlite");

            }
            else
            {
                // The inserted row records the caller as creator and stores publico as 'N'.
                string pro = "Insert into cenarios (empresa,modulo,cenario,ngrafico,criador,publico) values ('" + sqltexto(empresa) + "','" + sqltexto(modulo) + "','" + sqltexto(cenario) + "','" + ng + "','" + sqltexto(vlogin) + "','N')";
                string erro = ExecutaSQLScalar(pro, fconexaocen(), "sqlite");
            }

            return Json(new { success = true });
        }

        /// <summary>
        /// Maps the locale codes "en", "es" and "pt-BR" to display names. Matching is exact, so
        /// "pt-br" or any other code is returned unchanged.
        /// </summary>
        private string selidioma(string loa)
        {
            string ret;
            switch (loa)
            {
                case "en":
                    ret = "English";
                    break;

                case "es":
                    ret = "Spanish";
                    break;

                case "pt-BR":
                    ret = "Português";
                    break;

                default:
                    ret = loa;
                    break;

            }
            return ret;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal; null becomes an
        /// empty string. For example, O'Brien becomes O''Brien.
        /// </summary>
        private static string sqltexto(string valor)
        {
            return (valor ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Returns true only when caminho resolves strictly below pastabase. GetFullPath resolves
        /// ".." segments. Trailing slashes are removed and one separator is added back, so base
        /// "/a/b" does not accept "/a/bc". The base itself fails the Length test, and an empty base
        /// means the current directory. Example: base "/r" and path "/r/x/../../y" resolve to
        /// "/y/", which is not under "/r/", so the result is false.
        /// </summary>
        private static bool dentrodapasta(string pastabase, string caminho)
        {
            string raiz = Path.GetFullPath(string.IsNullOrEmpty(pastabase) ? "." : pastabase).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string alvo = Path.GetFullPath(caminho).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            return alvo.Length > raiz.Length && alvo.StartsWith(raiz, StringComparison.Ordinal);
        }

        //seta publico ou privado o cenario
        [HttpPost]
        public IActionResult privpub([FromBody] CenInput vdeletar)
        {
            // Changes the public or private flag of a scenario. The name is trimmed, and null
            // becomes empty.
            string cenario = vdeletar.cenario?.Trim() ?? string.Empty;
            if (cenario == "padrao")
            {
                return Json(new { success = false, message = "Cenário padrão não pode ser público!" });
            }

            string vlogin = ContextManager.GetValue("login") ?? string.Empty;
            string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            // These use the same quote doubling as sqltexto.
            string escCenario = cenario.Replace("'", "''");
            string escModulo = modulo.Replace("'", "''");
            string escEmpresa = empresa.Replace("'", "''");

            // Only the creator of the first matching row is used for the permission check. A
            // missing row ends the request as "not found".
            DataTable metaTable = ExecutaSQLDataTable("Select criador from cenarios where empresa='" + escEmpresa + "' and modulo='" + escModulo + "' and cenario='" + escCenario + "'", fconexaocen(), "sqlite");
            if (metaTable == null || metaTable.Rows.Count == 0)
            {
                return Json(new { success = false, message = "Cenário não encontrado." });
            }

            string criador = snull(metaTable.Rows[0]["criador"], "").Trim();
            // The caller counts as admin when the context value adm is "sim" or the login is adm
            // or master, all compared case-insensitively. Ownership compares the trimmed creator
            // with the trimmed login, also case-insensitively.
            bool admin = string.Equals(ContextManager.GetValue("adm"), "sim", StringComparison.OrdinalIgnoreCase) || string.Equals(vlogin, "adm", StringComparison.OrdinalIgnoreCase) || string.Equals(vlogin, "master", StringComparison.OrdinalIgnoreCase);
            bool owner = string.Equals(criador, vlogin.Trim(), StringComparison.OrdinalIgnoreCase);

            if (!admin && !owner)
            {
                return Json(new { success = false, message = "Somente o criador ou um administrador pode alterar a visibilidade deste cenário." });
            }

            try
            {
                // An empty or null request ngrafico makes the scenario public ("sim"). Any other
                // value makes it private by storing "".
                string pb = "";
                if (vdeletar.ngrafico == "" || vdeletar.ngrafico == null)
                {
                    pb = "sim";
                }
                string ngrafico = (pb == "") ? "Privado" : "Público";

                // 1. Define a expressão SQL que você quer executar
                string pro = "Update cenarios set publico='" + pb + "' where empresa='" + escEmpresa + "' and modulo='" + escModulo + "' and cenario='" + escCenario + "'";

                // 2. Inicializa a variável que vai armazenar o erro, caso a consulta falhe
                string erro = ExecutaSQLScalar(pro, fconexaocen(), "sqlite");

                if (!string.IsNullOrWhiteSpace(erro))
                {
                    return Json(new { success = false, message = erro });
                }

                // The reply's ngrafico field holds the stored publico value, "sim" or "".
                return Json(new { success = true, ngrafico = pb });
            }
            catch (Exception e)
            {

                return Json(new { success = false, message = e.Message });
            }
        }

        //seta default do usuario o cenario
        [HttpPost]
        public IActionResult tornarpadrao([FromBody] CenInput vdeletar)
        {
            // Stores the scenario name as the caller's default for this module in config.ini,
            // under the key criar reads. The name is not checked against the scenarios table.
            string cenario = vdeletar.cenario;

            string vlogin = ContextManager.GetValue("login") ?? string.Empty;
            string modulo = ContextManager.GetValue("modulo") ?? string.Empty;

            //seta no arquivo config.ini o usuario | modulo | cenario como padrao
            cwrite("config.ini", vlogin + "_" + modulo + "_padrao", cenario, "");

            //seta cenario novo
            ContextManager.SetValue("cenario", "");

            // Before this reply, the current scenario in the context was set to an empty string.
            return Json(new { success = true });
        }
        /// <summary>
        /// Copies the current module to another company and module given as "empresa||modulo", for
        /// example "acme||vendas2". It copies the module folder, the module's files from the
        /// company files folder, and the module's rows in aplicativos, dicionario and cenarios.
        /// </summary>
        [HttpPost]
        public ActionResult duplicar([FromBody] SalvarInput Salvar)
        {
            // Input with fewer than two "||" parts throws IndexOutOfRangeException here, and no
            // catch in this method handles it.
            string[] vdados = Salvar.dados.Split("||");

            string vnempresa = vdados[0];
            string vnmodulo = vdados[1];

            string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            string vlempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // The company must resolve strictly under mpathr(), and the module strictly under that
            // company's intranet folder. An empty name resolves to the root itself and fails the
            // length test, and so does a name containing "..".
            if (!dentrodapasta(mpathr(), mpathr() + "/" + vnempresa) || !dentrodapasta(mpathr() + "/" + vnempresa + "/intranet", mpathr() + "/" + vnempresa + "/intranet/" + vnmodulo))
            {
                return Json(new { success = false, message = traduz("Erro, empresa ou módulo inválido!") });
            }

            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // Looks up whether the target company already holds a row for the target module.
            DataTable dr = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + sqltexto(vnmodulo) + "' and empresa='" + sqltexto(vnempresa) + "'", fconexaoap(),"sqlite");
            if (dr != null && dr.Rows.Count >= 0)
            {
                return Json(new { success = false, message = traduz("Erro, aplicativo já existe na empresa: " + vnempresa) });
            }

            // The target company folder must already exist. Its files folder is created when
            // missing.
            if (!Directory.Exists(mpathr() + "/" + vnempresa))
            {
                return Json(new { success = false, message = traduz("Erro, empresa deve existir!") });
            }

            if (!Directory.Exists(mpathr() + "/" + vnempresa + "/files"))
            {
                CreateDirectory1(mpathr() + "/" + vnempresa + "/files");
            }

            // Copies the current module folder into the new module folder of the target company.
            CopyDirectory(mpathr() + "/" + vlempresa + "/intranet/" + modulo, mpathr() + "/" + vnempresa + "/intranet/" + vnmodulo, 0);

            // Each file whose path contains "_{modulo}_" is copied with that token replaced by
            // "_{vnmodulo}_", overwriting any existing file. For example, modulo "vendas" and
            // target "vendas2" turn "rel_vendas_1.xlsx" into "rel_vendas2_1.xlsx" in the target
            // files folder.
            string[] dir1 = Directory.GetFiles( mpathr() + "/" + vlempresa + "/files/");
            for (var i = 0; i <= dir1.Length - 1; i++)
            {

                // A failure on one file is caught and ignored, so the remaining files are still
                // copied.
                try
                {
                    if ((Microsoft.VisualBasic.Strings.InStr(dir1[i],"_" + modulo + "_", Microsoft.VisualBasic.CompareMethod.Binary) > 0))
                    {
                        string newpath;
                        // Scans backward for the last "/" to find where the file name starts.
                        // Visual Basic Mid is 1-based, so Mid(s, f + 1) is everything after that
                        // slash.
                        for (var f = Microsoft.VisualBasic.Strings.Len(dir1[i]); f >= 1; f += -1)
                        {
                            if ((Microsoft.VisualBasic.Strings.Mid(dir1[i], f, 1) == "/"))
                            {
                                newpath = Microsoft.VisualBasic.Strings.Mid(dir1[i], f + 1);
                                System.IO.File.Copy(dir1[i], mpathr() + "/" + vnempresa + "/files/" + Microsoft.VisualBasic.Strings.Mid(Microsoft.VisualBasic.Strings.Replace(dir1[i], "_" + modulo + "_", "_" + vnmodulo + "_", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary), f + 1), true);
                                break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

            }

            string sql, erro;
            // The rows are copied through a SQLite temporary table: copy the source rows, rewrite
            // empresa and modulo, then insert them back with all other columns unchanged. The DROP
            // first clears a temporary_table left on the same connection, so CREATE does not fail.
            sql = "DROP TABLE IF EXISTS temporary_table;CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM aplicativos WHERE modulo='" + sqltexto(modulo) + "' and empresa='" + sqltexto(vlempresa) + "';";
            sql = sql + "UPDATE temporary_table SET empresa='" + sqltexto(vnempresa) + "', modulo='" + sqltexto(vnmodulo) + "';";
            // CREATE TABLE AS SELECT * keeps the column order of aplicativos, which lets the
            // unnamed-column INSERT ... SELECT * line up.
            sql += "INSERT INTO aplicativos SELECT * FROM temporary_table";
            erro = ExecutaSQLScalar(sql, fconexaoap(), "sqlite");

            // Each stage returns as soon as one fails. The folder, the files and any tables copied
            // earlier stay in place.
            if (erro != "")
            {
                return Json(new { success = false, message = traduz("Erro ao duplicar: " + erro) });

            }

            // Same copy for the dictionary rows, run on the dictionary connection.
            sql = "DROP TABLE IF EXISTS temporary_table;CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM dicionario WHERE modulo='" + sqltexto(modulo) + "' and empresa='" + sqltexto(vlempresa) + "';";
            sql = sql + "UPDATE temporary_table SET empresa='" + sqltexto(vnempresa) + "', modulo='" + sqltexto(vnmodulo) + "';";
            sql += "INSERT INTO dicionario SELECT * FROM temporary_table";
            erro = ExecutaSQLScalar(sql, fconexaodic(), "sqlite");

            if (erro != "")
            {
                return Json(new { success = false, message = traduz("Erro ao duplicar dicionário: " + erro) });

            }


            // Same copy for the scenario rows, run on the scenarios connection.
            sql = "DROP TABLE IF EXISTS temporary_table;CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM cenarios WHERE modulo='" + sqltexto(modulo) + "' and empresa='" + sqltexto(vlempresa) + "';";
            sql = sql + "UPDATE temporary_table SET empresa='" + sqltexto(vnempresa) + "', modulo='" + sqltexto(vnmodulo) + "';";
            sql += "INSERT INTO cenarios SELECT * FROM temporary_table";
            erro = ExecutaSQLScalar(sql, fconexaocen(), "sqlite");

            if (erro != "")
            {
                return Json(new { success = false, message = traduz("Erro ao duplicar: " + erro) });

            }

            return Json(new { success = true, message = traduz("Salvo com sucesso!") });


        }
        //Çi_01 - btnsalvarlayout: Função que envia o Layout do aplicativo para salvar
        [HttpPost]
        public ActionResult btnsalvarlayout([FromBody] SalvarlayoutInput Salvar)
        {
            try
            {
                string modulo = Session("modulo");
                string vlempresa = Session("lempresa");

                string dados = "mostrarncampos='" + sqltexto(Salvar.mostrarncampos.ToString()) + "',";
                dados = dados + "areaselecao='" + sqltexto(Salvar.areaselecao.ToString()) + "',";
                dados = dados + "zero='" + sqltexto(Convert.ToString(Salvar.zero)) + "',";
                dados = dados + "monetario='" + sqltexto(Salvar.monetario.ToString()) + "',";
                dados = dados + "mostrarTotaisNoInicio='" + sqltexto(Salvar.mostrarTotaisNoInicio.ToString()) + "',";
                // The request property fixarexpl is stored in the column fixarexp.
                dados = dados + "fixarexp='" + sqltexto(Salvar.fixarexpl.ToString()) + "',";
                dados = dados + "totlinha='" + sqltexto(Salvar.totlinha.ToString()) + "',";
                dados = dados + "totcoluna='" + sqltexto(Salvar.totcoluna.ToString()) + "',";
                dados = dados + "subtotlinha='" + sqltexto(Salvar.subtotlinha.ToString()) + "',";
                dados = dados + "subtotcoluna='" + sqltexto(Salvar.subtotcoluna.ToString()) + "',";
                dados = dados + "ordemalfa='" + sqltexto(Salvar.ordemalfa.ToString()) + "',";
                // Convert.ToString is used for zero and bifontsize, and it turns a null into an
                // empty string.
                dados = dados + "bifontsize='" + sqltexto(Convert.ToString(Salvar.bifontsize)) + "'";

                string sql = "Update aplicativos set " + dados + " where modulo='" + sqltexto(modulo) + "' and empresa='" + sqltexto(vlempresa) + "'";

                // A non-empty result from rodascalar is sent back to the client as the error
                // message.
                string erroapp2 = rodascalar(sql, fconexaoap(), "sqlite");
                if (erroapp2 != "")
                {
                    return Json(new { success = false, message = erroapp2 });
                }

                return Json(new { success = true, message = traduz("Salvo com sucesso!") });


            }
            catch (Exception e)
            {
                return Json(new { success = false, message = traduz("Erro ao salvar: " + e.Message) });
            }

        }
        //Funções btnsalvar
        [HttpPost]
        public ActionResult btnsalvar([FromBody] SalvarInput Salvar)
        {
            // The list holds 60 column names in the order the client must send its values. A dados
            // string with fewer than 60 parts throws IndexOutOfRangeException in the loops below.
            string campos = "modulo,amigavel,ordem,tconexao,txtsenha,ndias,xdias,nomefiltro,nomefiltro2,nomefiltro3,nomefiltro4,plargura,zero,purl,ttitulo,parametrosdireto,lstgrupo,formato,layout,modulos_aut,tipoconexao,";
            campos += "adm,datelimite,dmes,datual,formatoano,dano,areafiltros,oatalho,padrao,borda,cabec,fixarexp,ngrafico,lfavoritos,sair,scabec,outrajanela,ultdatu,automatico,ndatafinal,ultdata,ismobile0,desativar,colchetes,ismobile,bloquear,treeview,exportar,ordenar,ttfiltro,ttfiltro2,ttfiltro3,ttfiltro4,sobfiltro,ttfiltrop,ttfiltro2p,ttfiltro3p,ttfiltro4p,usarversaoantiga";

            string[] valores = campos.Split(",");
            string[] vdados = Salvar.dados.Split("$$");

            // The module name must resolve strictly inside the company's intranet folder.
            if (!dentrodapasta(mpath("") + "/intranet", mpath("") + "/intranet/" + vdados[0]))
            {
                return Json(new { success = false, message = traduz("Erro, módulo inválido!") });
            }

            string dados = "";
            for (var i = 0; i <= valores.Length - 1; i++)
            {
                if (valores[i] != "thtml")
                {
                    string d = vdados[i];
                    if ((Microsoft.VisualBasic.Strings.InStr(valores[i], "usarversaoantiga") > 0))
                    {
                        d = vdados[i];
                        d = d.Replace("'", "''");
                    }
                    else
                    {
                        d = vdados[i];
                        d = d.Replace("'", "''");
                    }
                    if ((dados != ""))
                        dados += ",";
                    dados = dados + "'" + d + "'";
                }
            }

            string vlogin = ContextManager.GetValue("login") ?? string.Empty;

            string dados1 = "";
            // The SET clause starts at index 1, so the modulo key is not rewritten. Each value has
            // its quotes doubled. For example, amigavel "Loja d'Ouro" and ordem "3" give
            // amigavel='Loja d''Ouro',ordem='3'.
            for (var i = 1; i <= valores.Length - 1; i++)
            {
                if (valores[i] != "thtml")
                {
                    string d = vdados[i];
                    d = d.Replace("'", "''");
                    if (dados1 != "")
                        dados1 += ",";
                    dados1 = dados1 + valores[i] + "='" + d + "'";
                }
            }

            // The row is selected by the first part of dados and the company in
            // Session("lempresa").
            string sql = "Update aplicativos set " + dados1 + " where modulo='" + sqltexto(vdados[0]) + "' and empresa='" + sqltexto(Session("lempresa")) + "'";

            string erroapp2 = rodascalar(sql, fconexaoap(), "sqlite");
            if (erroapp2 != "")
            {
                return Json(new { success = false, message = erroapp2 });

            }

            // Salvar o arquivo query.memo
           if (!Directory.Exists(mpath("") + "/intranet/" + vdados[0]))
            {
                // The folder is created first because the memo files below are written inside it.
                CreateDirectory1(mpath("") + "/intranet/" + vdados[0]);
            }
            // thtml is trimmed and overwrites query.memo, and WriteLine adds a trailing newline. A
            // blank thtml leaves the existing file as it is.
            string thtml = Salvar.thtml;
            String txtfile = mpath("") + "/intranet/" + vdados[0] + "/query.memo";
            //grava query.memo

            if (Directory.Exists(mpath("") + "/intranet") & !string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(thtml)))
            {
                    StreamWriter sw = new StreamWriter(txtfile, append: false);
                    sw.WriteLine(Microsoft.VisualBasic.Strings.Trim(thtml));
                    sw.Close();
            }

            // Each non-empty filter text overwrites its own memo file. An empty or null filter
            // leaves the existing file untouched. A whitespace-only filter is trimmed and written
            // as an empty line.
            if(Salvar.tfiltro != "" && Salvar.tfiltro != null)
            {
                txtfile = mpath("") + "/intranet/" + vdados[0] + "/query_tfiltro.memo";

                StreamWriter sw = new StreamWriter(txtfile, append: false);
                sw.WriteLine(Microsoft.VisualBasic.Strings.Trim(Salvar.tfiltro));
                sw.Close();
            }
            if (Salvar.tfiltro2 != "" && Salvar.tfiltro2 != null)
            {
                txtfile = mpath("") + "/intranet/" + vdados[0] + "/query_tfiltro2.memo";

                StreamWriter sw = new StreamWriter(txtfile, append: false);
                sw.WriteLine(Microsoft.VisualBasic.Strings.Trim(Salvar.tfiltro2));
                sw.Close();
            }
            if (Salvar.tfiltro3 != "" && Salvar.tfiltro3 != null)
            {
                txtfile = mpath("") + "/intranet/" + vdados[0] + "/query_tfiltro3.memo";

                StreamWriter sw = new StreamWriter(txtfile, append: false);
                sw.WriteLine(Microsoft.VisualBasic.Strings.Trim(Salvar.tfiltro3));
                sw.Close();
            }
            if (Salvar.tfiltro4 != "" && Salvar.tfiltro4 != null)
            {
                txtfile = mpath("") + "/intranet/" + vdados[0] + "/query_tfiltro4.memo";

                StreamWriter sw = new StreamWriter(txtfile, append: false);
                sw.WriteLine(Microsoft.VisualBasic.Strings.Trim(Salvar.tfiltro4));
                sw.Close();
            }

            return Json(new { success = true, message = traduz("Salvo com sucesso!") });
        }
            /// <summary>
            /// Reads the File form field and always replies success.
            /// </summary>
            [HttpPost]
        public IActionResult Enviaemail()
        {
            string id = Request.Form["File"].ToString();

            return Json(new { success = true });
        }
        /// <summary>
        /// Stores uploaded images in the blob columns of an aplicativos row. The query supplies
        /// empresa, modulo and ymerge. Each uploaded file is routed by its form field name, and the
        /// merge flag selects the target row.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UploadLogo()
        {
            // ReadToEndAsync consumes the body. EnableBuffering together with the rewind to
            // Position 0 lets Request.Form parse the same multipart data again below.
            Request.EnableBuffering();
            string? formCollection = await new System.IO.StreamReader(Request.Body).ReadToEndAsync();
            Request.Body.Position = 0;
            long length = HttpContext.Request.ContentLength ?? 0;
            string nome = HttpContext.Request.Query["nome"];
            string base64 = HttpContext.Request.Query["file"];

            //ymerge e icone
            string empresa = HttpContext.Request.Query["empresa"];
            string modulo = HttpContext.Request.Query["modulo"];

            // The request is rejected only when it has neither query parameters nor a body.
            if (HttpContext.Request.Query.Count == 0 && length == 0)
            {
                return Json(new { success = false, message = "Empresa e Módulo inválidos!" });
            }

            // Nothing is stored unless the modulo query parameter is present; otherwise the method
            // falls through to success.
            if (modulo != null)
            {
                //ymerge e icone
                empresa = HttpContext.Request.Query["empresa"];
                modulo = HttpContext.Request.Query["modulo"];

                if (HttpContext.Request.Form.Files.Count > 0)
                {
                    // Work continues unless ymerge is exactly "false". A missing ymerge does not
                    // equal "false", so it also continues.
                    if ((HttpContext.Request.Query["ymerge"] == "false") == false)
                    {
                        string cempresa = empresa;
                        string mempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                        string cmodulo = System.IO.Path.GetFileNameWithoutExtension(modulo);
                        string mmodulo = System.IO.Path.GetFileNameWithoutExtension(ContextManager.GetValue("modulo") ?? string.Empty);
                        bool merge = sbool(Request.Query["ymerge"]);
                        // With merge, the target company and module come from the query. A
                        // different company is allowed only for adm or master, or when the context
                        // value multi is "true". Without merge, the target is the context company,
                        // and the module name loses its extension, so "vendas.aspx" becomes
                        // "vendas".
                        if (merge)
                        {
                            string vlogin = ContextManager.GetValue("login") ?? string.Empty;
                            if (vlogin != "adm" && vlogin != "master" && ContextManager.GetValue("multi") != "true" && !string.Equals(empresa ?? mempresa, mempresa, StringComparison.OrdinalIgnoreCase))
                                return Json(new { success = false, message = "Sem permissão para alterar esta empresa" });
                            mempresa = empresa ?? mempresa;
                            mmodulo = modulo ?? mmodulo;
                            cempresa = ContextManager.GetValue("lempresa") ?? cempresa;
                            cmodulo = ContextManager.GetValue("modulo") ?? cmodulo;
                        }
                        string mpathraiz = mpathr() + "/" + mempresa;
                        string mpath = mpathraiz + "/intranet/" + mmodulo;

                        IFormFile fl = null;
                        foreach (IFormFile ffleNow in HttpContext.Request.Form.Files)
                        {
                            fl = ffleNow;
                            // A trailing underscore and digits are stripped from the field name,
                            // so "clogo_2" and "clogo" take the same branch.
                            switch (Regex.Replace(ffleNow.Name, "_\\d*$", ""))
                            {
                                case "inputgaleryagalery":
                                    if (!string.IsNullOrWhiteSpace(ffleNow.FileName))
                                    {

                                        string exta = Path.GetExtension(ffleNow.FileName);
                                        string arqa = Regex.Replace(Path.GetFileNameWithoutExtension(ffleNow.FileName), "[^a-zA-Z0-9é,_]+", "");

                                        byte[] imagedatagalerya;

                                        using (System.IO.MemoryStream ms = new MemoryStream())
                                        {

                                            long length1 = ffleNow.Length - 1;

                                            await ffleNow.CopyToAsync(ms);
                                            imagedatagalerya = ms.ToArray();
                                            string sql;

                                            // With merge, an empty upload leaves the stored image
                                            // in place. Without merge, the bytes are written even
                                            // when the upload is empty.
                                            if (merge)
                                            {
                                                if(imagedatagalerya.Length>0){
                                                    sql = "Update aplicativos set imagegalery=@imagedatagalerya where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    // The image bytes are passed with the SQL, which
                                                    // refers to them through the @ placeholder in the
                                                    // statement.
                                                    ExecutaSQLScalarComando(sql,fconexaoap(), "sqlite", imagedatagalerya, "", "");

                                                } 
                                            }
                                            else
                                            {
                                                sql = "Update aplicativos set imagegalery=@imagedatagalerya where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                Util.Logger("SQL" +  sql);
                                                // Without merge, the gallery image is written to
                                                // empresa.db inside the folder named by cempresa
                                                // instead of the fconexaoap() database.
                                                ExecutaSQLScalarComando(sql, "Data Source=" + mpathr() + "/" + cempresa + "/empresa.db", "sqlite", imagedatagalerya, "", "");
                                            }
                                            length = 0;
                                        }
                                    }
                                    break;


                                case "inputimageicone":
                                    if (!string.IsNullOrWhiteSpace(ffleNow.FileName))
                                    {
                                        String exta = Path.GetExtension(ffleNow.FileName);
                                        String arqa = Regex.Replace(Path.GetFileNameWithoutExtension(ffleNow.FileName), "[^a-zA-Z0-9é,_]+", "");

                                        byte[] imagedataicone;
                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            long length1 = ffleNow.Length - 1;

                                            await ffleNow.CopyToAsync(ms);
                                            imagedataicone = ms.ToArray();

                                            string sql;

                                            if (merge)
                                            {
                                                if(imagedataicone.Length>0)
                                                {
                                                    sql = "Update aplicativos set icone=@imagedataicone where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    ExecutaSQLScalarComando(sql, fconexaoap(), "sqlite", imagedataicone, "", "");
                                                }
                                            }
                                            else
                                            {
                                                sql = "Update aplicativos set icone=@imagedataicone where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                ExecutaSQLScalarComando(sql, fconexaoap(), "sqlite", imagedataicone, "", "");
                                            }
                                            length = 0;

                                        }
                                    }
                                    break;

                                case "clogo":
                                    if (!string.IsNullOrWhiteSpace(ffleNow.FileName)) {
                                        string exta = Path.GetExtension(ffleNow.FileName);
                                        string arqa = Regex.Replace(Path.GetFileNameWithoutExtension(ffleNow.FileName), "[^a-zA-Z0-9é,_]+", "");

                                        byte[] imagedatalogo;

                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            long length1 = ffleNow.Length - 1;

                                            await ffleNow.CopyToAsync(ms);
                                            imagedatalogo = ms.ToArray();
                                            string sql;

                                            if (merge)
                                            {
                                                if (imagedatalogo.Length > 0)
                                                {
                                                    sql = "Update aplicativos set imagelogo=@imagedatalogo where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    ExecutaSQLScalarComando(sql, fconexaoap(), "sqlite", imagedatalogo, "", "");
                                                }
                                            }
                                            else
                                            {
                                                sql = "Update aplicativos set imagelogo=@imagedatalogo where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                ExecutaSQLScalarComando(sql, fconexaoap(), "sqlite", imagedatalogo, "", "");
                                            }
                                            length = 0;
                                        }
                                    }
                                    break;


                                case "inputslideoneslideone":
                                    if (!string.IsNullOrWhiteSpace(ffleNow.FileName)) { 
                                        string exta = Path.GetExtension(ffleNow.FileName);
                                        string arqa = Regex.Replace(Path.GetFileNameWithoutExtension(ffleNow.FileName), "[^a-zA-Z0-9é,_]+", ""); ;

                                        byte[] imagedataslideone;

                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            long length1 = ffleNow.Length - 1;

                                            await ffleNow.CopyToAsync(ms);
                                            imagedataslideone = ms.ToArray();
                                            string sqlIsertta = "";
                                            // The sanitized file name must keep at least one
                                            // allowed character. A name such as "???.png" becomes
                                            // empty and the slide is skipped.
                                            if (arqa != "")
                                            {
                                                if (!merge)
                                                {
                                                    // The column is set to null first, then filled with
                                                    // the new bytes. Without merge this always happens;
                                                    // with merge only for a non-empty upload.
                                                    ExecutaSQLScalarComando("update aplicativos set slideOne=null where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'", fconexaoap(), "sqlite");
                                                    sqlIsertta = "update aplicativos set slideOne=@imagedataslideone where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    ExecutaSQLScalarComando(sqlIsertta, fconexaoap(), "sqlite", imagedataslideone, "", "");
                                                }
                                                else if (imagedataslideone.Length > 0)
                                                {
                                                    ExecutaSQLScalarComando("update aplicativos set slideOne=null where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'", fconexaoap(), "sqlite");
                                                    sqlIsertta = "update aplicativos set slideOne=@imagedataslideone where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    ExecutaSQLScalarComando(sqlIsertta, fconexaoap(), "sqlite", imagedataslideone, "", "");
                                                }

                                            }

                                            length = 0;
                                        }
                                    }
                                    break;

                                    case "inputslidetwoslidetwo":
                                    if (!string.IsNullOrWhiteSpace(ffleNow.FileName)) { 

                                        string exta = Path.GetExtension(ffleNow.FileName);
                                        string arqa = Regex.Replace(Path.GetFileNameWithoutExtension(ffleNow.FileName), "[^a-zA-Z0-9é,_]+", "");

                                        byte[] imagedataslidetwo;

                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            long length1 = ffleNow.Length - 1;

                                            await ffleNow.CopyToAsync(ms);
                                            imagedataslidetwo = ms.ToArray();
                                            string sqlInserttwo = "";
                                            // Same rule as slideOne: a non-empty sanitized name is
                                            // required, and the column is cleared before the new
                                            // bytes are written.
                                            if (arqa != "")
                                            {
                                                if (!merge)
                                                {
                                                    ExecutaSQLScalarComando("update aplicativos set slideTwo=null where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'", fconexaoap(), "sqlite");
                                                    sqlInserttwo = "update aplicativos set slideTwo=@imagedataslidetwo where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    ExecutaSQLScalarComando(sqlInserttwo, fconexaoap(), "sqlite", imagedataslidetwo, "", "");
                                                }
                                                else if (imagedataslidetwo.Length > 0)
                                                {
                                                    ExecutaSQLScalarComando("update aplicativos set slideTwo=null where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'", fconexaoap(), "sqlite");
                                                    sqlInserttwo = "update aplicativos set slideTwo=@imagedataslidetwo where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    ExecutaSQLScalarComando(sqlInserttwo, fconexaoap(), "sqlite", imagedataslidetwo, "", "");
                                                }

                                            }

                                            length = 0;
                                        }
                                    }
                                    break;

                                case "inputslidetreeslidetree":
                                    if (!string.IsNullOrWhiteSpace(ffleNow.FileName)) {

                                        string exta = Path.GetExtension(ffleNow.FileName);
                                        string arqa = Regex.Replace(Path.GetFileNameWithoutExtension(ffleNow.FileName), "[^a-zA-Z0-9é,_]+", "");

                                        byte[] imagedataslidetree;

                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            long length1 = ffleNow.Length - 1;

                                            await ffleNow.CopyToAsync(ms);
                                            imagedataslidetree = ms.ToArray();
                                            string sqlInserttre = "";
                                            // Same rule for the third slide, which is stored in
                                            // the column slideThree.
                                            if (arqa != "")
                                            {
                                                if (!merge)
                                                {
                                                    ExecutaSQLScalarComando("update aplicativos set slideThree=null where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'",fconexaoap(),"sqlite");
                                                    sqlInserttre = "update aplicativos set slideThree=@imagedataslidetree where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    ExecutaSQLScalarComando(sqlInserttre, fconexaoap(), "sqlite", imagedataslidetree, "", "");
                                                }
                                                else if (imagedataslidetree.Length > 0)
                                                {
                                                    ExecutaSQLScalarComando("update aplicativos set slideThree=null where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'", fconexaoap(), "sqlite");
                                                    sqlInserttre = "update aplicativos set slideThree=@imagedataslidetree where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'";
                                                    ExecutaSQLScalarComando(sqlInserttre, fconexaoap(), "sqlite", imagedataslidetree, "", "");
                                                }

                                            }

                                            length = 0;
                                        }
                                    }
                                    break;
                            }
                        }

                        string erro;
                        // An empty modulo query value clears every image column after the uploads
                        // are processed. Without merge this covers all modules of the company;
                        // with merge only the target module. It uses the ConectarSqlite()
                        // connection.
                        if (fl != null && modulo == "")
                        {
                            if (!merge)
                            {
                                erro = ExecutaSQLScalar("update aplicativos set logo=null, image=null, icone=null, imagelogo=null, imagegalery=null, imagenav=null, slideOne=null, slideTwo=null, slideThree=null where empresa='" + sqltexto(mempresa) + "'", ConectarSqlite());
                            }
                            else
                            {
                                erro = ExecutaSQLScalar("update aplicativos set logo=null, image=null, icone=null, imagelogo=null, imagegalery=null, imagenav=null, slideOne=null, slideTwo=null, slideThree=null where modulo='" + sqltexto(mmodulo) + "' and empresa='" + sqltexto(mempresa) + "'", ConectarSqlite());
                            }
                            if (erro != "")
                            {
                                // Here the failure text travels under the error key, not under
                                // message.
                                return Json(new { success = false, error = erro });
                            }
                            return Json(new { success = true });
                        }
                    }

                }

            }
            return Json(new { success = true });
        }
        //Remove imagem do módulo
        [HttpPost]
        public IActionResult Removeimagem()
        {
            try
            {
                string nome = HttpContext.Request.Query["nome"];
                string vlempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

                string sql = "Update aplicativos set image='' where modulo='" + sqltexto(nome) + "' and empresa='" + sqltexto(vlempresa) + "'";

                string erro = rodascalar(sql, fconexaoap(), "sqlite");
                if (erro == "")
                {
                    return Ok(new { success = true });
                }

                return Json(new { success = false, message = traduz("Erro ao subir imagem: " + erro) });

            }
            catch (Exception)
            {
                return Json(new { success = false });
            }            
        }

        //Limpa campo senha
        [HttpPost]
        public IActionResult Limparsenha()
        {
            try
            {
                string nome = HttpContext.Request.Query["nome"];
                string vlempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

                string sql = "Update aplicativos set txtsenha='' where aplicativo='" + sqltexto(nome) + "' and empresa='" + sqltexto(vlempresa) + "'";

                string erro = rodascalar(sql, fconexaoap(), "sqlite");
                if (erro == "")
                {
                    return Ok(new { success = true });
                }

                return Json(new { success = false, message = traduz("Erro ao subir imagem: " + erro) });

            }
            catch (Exception)
            {
                return Json(new { success = false });
            }
            
        }

        /// <summary>
        /// Returns DevExtreme's CLDR data script, built for the German and Russian locales only.
        /// </summary>
        [HttpPost]
        public ActionResult CldrData()
        {
            return new CldrDataScriptBuilder()
                .UseLocales("de", "ru")
                .Build();
        }
        /// <summary>
        /// Imports a comma-separated dictionary file into dicionario for the context company and
        /// module, one insert per line, and then deletes the file. Fields used: 0 campo, 1
        /// amigavel, 4 visivel, 5 formatacao, 6 tooltip, 9 customizado, 10 tamanho. Example:
        /// "cod,Código,,,S" gives campo cod, visivel S, tamanho 100 and empty optional fields.
        /// </summary>
        private void convert_dicionario(string arq)
        {
            string vlempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            string[] linhas = System.IO.File.ReadAllLines(arq, new UTF8Encoding());
            for(int l = 0; l <= linhas.Length-1; l++)
            {
                if (linhas[l]!="")
                {
                    // A plain split on commas, with no quoting, so a comma inside a value shifts
                    // every later field.
                    string[] splitted = linhas[l].Split(',');
                    if (splitted[0]!="")
                    {
                        string vmodulo = ContextManager.GetValue("modulo") ?? string.Empty;
                        string campo = splitted[0].Trim();
                        string amigavel = splitted[1].Trim();
                        // A non-empty line with fewer than five fields throws here. The exception
                        // leaves the method before the file is deleted.
                        string visivel = splitted[4].Trim();
                        string tamanho = "100";
                        // tamanho defaults to "100" when field 10 is absent or blank.
                        if (splitted.Length > 10)
                        {
                            tamanho = splitted[10].Trim();
                            if (tamanho.Trim() == "")
                            {
                                tamanho = "100";
                            }
                        }

                        string formatacao ="";
                        string tooltip="";
                        string customizado="";

                        if(splitted.Length > 5)
                        {
                            formatacao = splitted[5].Trim();
                        }
                        if (splitted.Length > 6)
                        {
                            tooltip = splitted[6].Trim();
                        }
                        if (splitted.Length > 9)
                        {
                            customizado = splitted[9].Trim();
                        }

                        string dado = "Insert into dicionario (empresa,modulo,campo,amigavel,visivel,formatacao,tooltip,customizado,tamanho) values('" + sqltexto(vlempresa) + "','" + sqltexto(vmodulo) + "','" + sqltexto(campo) + "','" + sqltexto(amigavel) + "','" + sqltexto(visivel) + "','" + sqltexto(formatacao) + "','" + sqltexto(tooltip) + "','" + sqltexto(customizado) + "','" + sqltexto(tamanho) + "')";
                        // The returned error text is not checked, so a failing line does not stop
                        // the import.
                        string erro = ExecutaSQLScalar(dado, fconexaodic(), "sqlite");
                    }
                }
            }
            // The source file is deleted only after every line has been processed.
            System.IO.File.Delete(arq);
        }
    }
}
