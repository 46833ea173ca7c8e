/*
 * Serves an application settings page and the AJAX actions behind it. The GET action works out the
 * module, login and company from the query string, the posted form and ContextManager. It then
 * fills ViewBag with the application row, the group list, administrator and authorized users, the
 * module's ODBC SQL text and the company list. Salvar takes the same fields back as one
 * "$$"-separated string and writes the links file, the odbc.memo file, the authorized-user rows
 * and the aplicativos row. The other actions clear log files, build a numbered tv file from
 * session values, set or clear an application image, and copy an application into another company.
 * Values written into SQL go through sqltexto, and several actions check paths built from request
 * data with dentroDe before touching the disk. The "lempresa" and "modulo" values kept in
 * ContextManager link the page to the later POST actions.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    public class ConfiguracoesRelatorioController : BaseController
    {
        /// <summary>
        /// Builds the settings view; when no login is found in the query, form or context it
        /// redirects to modulos_sair.
        /// </summary>
        [HttpGet("ConfiguracoesRelatorio")]
        public IActionResult ConfiguracoesRelatorio()
        {
            var cenarioAtual = ContextManager.GetValue("cenario");

            ViewBag.adm = ContextManager.GetValue("adm");
            string nmodulo = "";
            string login = "";
            string nempresa = "";
            string empresaD = "";

            // empresaD is empty at this point, so the check below falls through to the company
            // stored in ContextManager.
            nmodulo = Request.Query["modulo"].ToString();
            login = Request.Query["login"].ToString();
            nempresa = empresaD;

            if (nempresa == null || nempresa.Trim() == "")
            {
                nempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            }
            else
            {
                ContextManager.SetValue("lempresa", nempresa);
            }

            // The HasFormContentType check must come first, because reading Request.Form on a
            // request without form content throws.
            if (Request.HasFormContentType && Request.Form != null)
            {
                if (Request.Form.Count() > 0)
                {
                    // Module lookup order is query, then form "modulo", then form "hmodulo", then
                    // the stored context value; the first non-empty one wins.
                    if (nmodulo == "") { nmodulo = Request.Form["modulo"].ToString(); }
                    if (nmodulo.Trim() == "") { nmodulo = Request.Form["hmodulo"].ToString(); }

                    if (login.Trim() == "") { login = Request.Form["login"].ToString(); }
                }
            }

            if (nmodulo == "") { nmodulo = ContextManager.GetValue("modulo") ?? string.Empty; }
            // Stored so that later POST actions such as duplicar can read the current module from
            // the context.
            ContextManager.SetValue("modulo", nmodulo);
            if (login.Trim() == "") { login = ContextManager.GetValue("login") ?? string.Empty; }
            if (string.IsNullOrEmpty(login)) { return RedirectToAction("modulos_sair"); }

            // A result of "-2" from validacao ends the request with a message and a view that has
            // none of the data below.
            string cval = validacao(); if (cval == "-2") { respwrite("Licenciamento inv\xE1lido.", false); return View(); }

            // This field order matches the positions Salvar reads from the "$$"-separated data.
            ViewBag.campos = "NomeProjeto,amigavel,ordem,links,lstgrupo";

            ViewBag.combos = "cbxUsuariosAutorizados";
            // With no matching row, NomeProjeto, amigavel, ordem and grupoold all become empty
            // strings.
            DataTable d = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + sqltexto(nmodulo) + "' and empresa='" + sqltexto(nempresa) + "'", fconexaoap(), "sqlite", "", "", 0);

            ViewBag.NomeProjeto = (d != null && d.Rows.Count > 0) ? snull(d.Rows[0]["modulo"], "") : "";
            ViewBag.amigavel = (d != null && d.Rows.Count > 0) ? snull(d.Rows[0]["amigavel"], "") : "";
            
            var grupoold = (d != null && d.Rows.Count > 0) ? snull(d.Rows[0]["lstgrupo"], "") : "";            

            ViewBag.grupoold = grupoold;
            ViewBag.ordem = (d != null && d.Rows.Count > 0) ? snull(d.Rows[0]["ordem"], "") : "";

            // Only the first line of links.txt is shown; if the file is missing or empty,
            // ViewBag.links is never set.
            string pal = mpathr() + "/TXTs/links.txt";
            if (System.IO.File.Exists(pal))
            {
                string[] linha = System.IO.File.ReadAllLines(pal, System.Text.Encoding.Default);
                if (linha.Length > 0)
                    ViewBag.links = linha[0];
            }

           


            DataTable dgfu = ExecutaSQLDataTable("Select nome from grupos where empresa='" + sqltexto(nempresa) + "' order by nome", fconexaogr(), "sqlite", "", "", 0);
            // The blank first item is selected only when no group is saved; otherwise the group
            // whose name equals grupoold exactly is selected, e.g. a saved "Vendas" selects the
            // "Vendas" entry.
            var itemsgrupo = new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>();
            // Adiciona o item em branco (ou qualquer outro item inicial que desejar)
            itemsgrupo.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Text = "", Value = "", Selected = string.IsNullOrWhiteSpace(grupoold) });
            for(var i= 0; i < dgfu.Rows.Count; i++)
            {
                string selectnome = snull(dgfu.Rows[i]["nome"], "");
                itemsgrupo.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem
                {
                    Text = selectnome,
                    Value = selectnome,
                    Selected = selectnome == grupoold
                });
            }
            ViewBag.lstgrupo = itemsgrupo;

            var items = new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>();
            var items2 = new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>();

            // "adm" and "master" always head the user drop-down, followed by the administrators
            // with a non-empty name.
            items.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Value = "adm", Text = "adm" });
            items.Insert(1, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Value = "master", Text = "master" });
            ViewBag.lempresa = nempresa;

            // PREENCHE O DDLUSUARIOLOG
            DataTable dgf = ObtenhaClientesDatatableUsuariosAdministradores(nempresa);
            // When no administrator table comes back, the user list keeps only the two fixed
            // entries and the authorized-user list stays empty.
            if (dgf != null)
            {
                // Carregar os autorizados daquele aplicativo
                DataTable dgfut = ExecutaSQLDataTable("Select * from autorizados where projeto='" + sqltexto(nmodulo) + "' and empresa='" + sqltexto(nempresa) + "'", fconexaoup(), "sqlite", "", "", 0);

                foreach (DataRow dgfr in dgf.Rows)
                {
                    if (!String.IsNullOrEmpty(dgfr["Nome"].ToString()))
                    {
                        items.Insert(items.Count(), new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Value = dgfr["Nome"].ToString(), Text = dgfr["Nome"].ToString() });

                        bool selected = false;
                        // An administrator is marked selected when any row in autorizados for this
                        // module and company has the same usuario value, compared as exact
                        // strings.
                        if (dgfut != null && dgfut.Rows.Count > 0)
                        {
                            foreach (DataRow dgfutr in dgfut.Rows)
                            {
                                if (dgfutr["usuario"].ToString() == dgfr["Nome"].ToString())
                                {
                                    selected = true;
                                    break;
                                }
                            }
                        }

                        // items2 carries the same names as items but with a selection flag, so the
                        // view can show which users are already authorized.
                        items2.Insert(items2.Count(), new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Value = dgfr["Nome"].ToString(), Text = dgfr["Nome"].ToString(), Selected = selected });
                    }
                }
            }

            // preenche SQL ODBC
            {
                string tsql = "";

                // The path is built as TXTs/<module>/odbc.memo, and dentroDe rejects a module name
                // such as "../x" that would resolve outside TXTs.
                string pal2 = mpath("") + "/TXTs/" + nmodulo + "/odbc.memo";
                if (dentroDe(mpath("") + "/TXTs", pal2) && System.IO.File.Exists(pal2))
                {
                    System.IO.StreamReader arq = new System.IO.StreamReader(pal2); while (arq.Peek() != -1)
                    {
                        // Each line is wrapped in spaces, so a multi-line query becomes a single
                        // line: "select a" and "from b" give "select a  from b" after the trim
                        // below.
                        tsql += " " + arq.ReadLine() + " ";
                    }
                    arq.Close();
                }
                tsql = tsql.Trim();
                ViewBag.tsql = tsql;
            }
            ViewBag.cbxUsuariosAutorizados = items2;
            ViewBag.ddlusuariolog = items;

            var empresaLstr = new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>();

         // obtem as empresas
         string emps = reademps();
         // Non-administrators without the "empresas" flag see only their own company; the others
         // get the full list from reademps.
         if (ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("login") != "master")
         {
             emps = ContextManager.GetValue("lempresa") ?? string.Empty;
         }
         // The comma list is sorted, and entries that are blank after trimming are skipped.
         string[] eps = emps.Split(",");
                Array.Sort(eps);
                for (int i = 0; i < eps.Length; i++)
                {
                    if (eps[i].Trim() != "")
                    {
                        empresaLstr.Insert(empresaLstr.Count(), new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem { Value = eps[i].Trim(), Text = eps[i].Trim() });
                    }
                }
                ViewBag.dempresa = empresaLstr;

                return View();
        }
        /// <summary>
        /// Request body for limparlog; cenario names the scenario log file to clear.
        /// </summary>
        public class CenInput
        {
            public string cenario { get; set; }
        }
        /// <summary>
        /// Request body shared by Salvar and duplicar; Salvar splits dados on "$$", while duplicar
        /// splits it on "||" into target company and new module name.
        /// </summary>
        public class SalvarInput
        {
            public string dados { get; set; }
            public string tsql { get; set; }
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a quoted SQL literal, e.g. O'Brien
        /// becomes O''Brien; null becomes an empty string.
        /// </summary>
        private static string sqltexto(string valor)
        {
            return valor == null ? "" : valor.Replace("'", "''");
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets a trailing separator, so "/x/TXTs2/a"
        /// does not count as being inside "/x/TXTs". The comparison ignores case.
        /// </summary>
        private static bool dentroDe(string pasta, string caminho)
        {
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(caminho);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saves the settings page. dados holds NomeProjeto, amigavel, ordem, links and lstgrupo in
        /// that order, plus an optional sixth part with comma-separated authorized users; at least
        /// five parts are expected.
        /// </summary>
        [HttpPost]
        public ActionResult Salvar([FromBody] SalvarInput Salvar)
        {
            string campos = "NomeProjeto,amigavel,ordem,links,lstgrupo";
            string[] vcampos = Microsoft.VisualBasic.Strings.Split(campos, ",");
            string[] vdados = Microsoft.VisualBasic.Strings.Split(Salvar.dados, "$$");

            // links.txt is rewritten only for a non-empty value, so sending an empty links field
            // keeps the previous file.
            if (vdados[3] != "")
            {
                string pal = mpathr() + "/TXTs/links.txt";
                System.IO.StreamWriter arq2 = new System.IO.StreamWriter(pal, false);
                arq2.WriteLine(vdados[3]);
                arq2.Close();
            }

            string vslqui = "";
            for (int i = 0; i <= vcampos.Count() - 1; i++)
            {
                if (vcampos[i] != "thtml")
                {
                    string vs = vdados[i];
                    if (vslqui != "") { vslqui = vslqui + ","; }
                    vslqui = vslqui + "'" + vs + "'";
                }
            }

            // Every write below is scoped to the company stored in the context, not one taken from
            // the request.
            string emp = ContextManager.GetValue("lempresa") ?? string.Empty;



                // Salvar o TXT
                string tsql = Salvar.tsql;

            // vdados[0] is the module name, which becomes a folder name here and the key of the
            // SQL statements below.
            string pal2 = mpath(emp) + "/TXTs/" + vdados[0] + "/odbc.memo";

            if (!dentroDe(mpath(emp) + "/TXTs", pal2))
            {
                return Json(new { type = false, message = traduz("Nome de aplicativo inv\xE1lido.") });
            }

            // StreamWriter does not create missing folders, so both levels are created before the
            // memo file is opened.
            if (!System.IO.Directory.Exists(mpath(emp) + "/TXTs"))
            {
                System.IO.Directory.CreateDirectory(mpath(emp) + "/TXTs");
            }


            if (!System.IO.Directory.Exists(mpath(emp) + "/TXTs/" + vdados[0]))
            {
                System.IO.Directory.CreateDirectory(mpath(emp) + "/TXTs/" + vdados[0]);

            }

            // Opened with append false, so the memo file is replaced rather than extended.
            System.IO.StreamWriter arq = new System.IO.StreamWriter(pal2, false);
                arq.WriteLine(Microsoft.VisualBasic.Strings.Trim(tsql));
                arq.Close();

                // troca autorizados
                string usuarios = vdados.Length > 5 ? vdados[5] : "";
            // Executa o comando DELETE para remover os registros
            string comfg = "Delete from autorizados where projeto='" + sqltexto(vdados[0]) + "' and empresa='" + sqltexto(emp) + "'";
                // The module's authorized users are replaced as a whole: this delete runs first,
                // then one insert per listed user.
                string res = rodascalar(comfg, fconexaoup(), "sqlite");

                string[] vuser = usuarios.Split(",");
                for (int i = 0, loopTo = vuser.Length; i < loopTo; i++)
                {
                    // Blank entries are skipped and names are trimmed, so "ana, bruno,," inserts
                    // exactly two rows.
                    if (!string.IsNullOrWhiteSpace(vuser[i]))
                    {
                        string comfg2 = "Insert into autorizados (projeto,usuario,empresa) values ('" + sqltexto(vdados[0]) + "','" + sqltexto(vuser[i].Trim()) + "','" + sqltexto(emp) + "')";
                        string res2 = rodascalar(comfg2, fconexaoup(), "sqlite");
                    }
                }

                string lusuario = ContextManager.GetValue("login") ?? string.Empty;
            string resto = "";
            // Starting at index 1 leaves the module name alone, since it is the row key; links is
            // skipped because it lives in links.txt. Example result:
            // amigavel='A',ordem='2',lstgrupo='G'.
            for (int i = 1, loopTo1 = vcampos.Count(); i < loopTo1; i++)
                {
                    if (vcampos[i] != "links")
                    {
                        string vs = vdados[i];
                        if (resto != "") { resto = resto + ","; }
                        resto = resto + vcampos[i] + "='" + sqltexto(vs) + "'";
                    }
                }
                string com = "Update aplicativos set " + resto + " where modulo='" + sqltexto(vdados[0]) + "' and empresa='" + sqltexto(emp) + "'";
                string res1 = rodascalar(com, fconexaoap(), "sqlite");

                // A non-empty string from rodascalar is treated as an error text and returned to
                // the client.
                if (res1 != "")
                {
                    return Json(new { type = false, message = res1 });
                }
                return Json(new { type = true, message = traduz("Salvo com sucesso!") });
            }

        /// <summary>
        /// Empties the general log and the log of the requested scenario; opening a StreamWriter
        /// without append and closing it at once truncates the file or creates it empty.
        /// </summary>
        [HttpPost]
        public IActionResult limparlog([FromBody] CenInput vdeletar)
        {
            string vallog = "geral";
            string cenario2 = vdeletar.cenario;

            // Rejects a cenario value that would move the log path out of the files folder.
            if (!dentroDe(mpathr() + "/files", mpathr() + "/files/log_" + cenario2 + ".txt"))
            {
                return Json(new { type = false });
            }

            System.IO.StreamWriter arq = new System.IO.StreamWriter(mpathr() + "/files/log_" + vallog + ".txt", false); arq.Close();

            System.IO.StreamWriter arq2 = new System.IO.StreamWriter(mpathr() + "/files/log_" + cenario2 + ".txt", false); arq2.Close();


            return Json(new { type = true });
        }

        [HttpPost]
        public ActionResult btnTV_Click()
        {
            // Picks a tv file number for the current module, writes the session's module, company
            // and enciphered credentials into it, and returns a link that carries the number.
            string mapp = Session("modulo");
            if (!System.IO.Directory.Exists(mpathr() + "/tv"))
            {
                CreateDirectory1(mpathr() + "/tv");
            }
            int i = 1;
            // The number is reused when modulos.ini already holds a numeric "<modulo>_tv" entry
            // for this module.
            string vtv = cread(mpath("") + "/modulos.ini", mapp + "_tv", "", 0);
            if (Microsoft.VisualBasic.Information.IsNumeric(vtv))
            {
                i = int.Parse(vtv);
            }
            else
            {
                // Up to 100 random numbers are tried in search of one with no tv file yet; if
                // every try hits an existing file, i stays 1.
                for (int tentativa = 1; tentativa <= 100; tentativa++)
                {
                    int ii = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
                    if (!System.IO.File.Exists(mpathr() + "/tv/" + ii))
                    {
                        i = ii;
                        break;
                    }
                }
            }

            string arq = mpathr() + "/tv/" + i;
            wwrite(arq, "modulo", Session("modulo"), mpathr() + "/tv");
            wwrite(arq, "lempresa", Session("lempresa"), mpathr() + "/tv");
            wwrite(arq, "login", Cifra(Session("login")), mpathr() + "/tv");
            wwrite(arq, "senha", Cifra(Session("senha")), mpathr() + "/tv");

            wwrite(arq, "cockpit", "relatorio", mpathr() + "/tv");

            // The chosen number is recorded so the next call for this module reuses the same tv
            // file.
            cwrite(mpath("") + "/modulos.ini", mapp + "_tv", Microsoft.VisualBasic.Strings.Trim(i.ToString()), mpath(""));

            return Json(new { type = true, message = $"suaURL/modulos_passagem?{Microsoft.VisualBasic.Strings.Trim(i.ToString())}" });
        }

        [HttpPost]
        public async Task<IActionResult> UploadLogo()
        {
            // Failures, including a request with no uploaded file, end up in the catch and return
            // type false.
            try
            {
                var file = Request.Form.Files[0];

                List<string> lrollback = new List<string>();

                string vl = ContextManager.GetValue("lempresa") ?? string.Empty;

                // Only the last part of the client's file name is kept before it is joined to the
                // images folder.
                string nomeArquivo = System.IO.Path.GetFileName(file.FileName);
                string path = mpathr() + "/images\\" + nomeArquivo;
                lrollback.Add(path);

                // .Result blocks until the upload task finishes; a non-empty string from sobe
                // means the upload failed.
                string erro2 = sobe(path, file).Result;
                if (erro2 != "")
                {
                    return Json(new { type = false, message = traduz("Erro ao subir imagem: " + erro2) });
                }
                else
                {
                    var nomeTemp = Request.Query["nome"].ToString();
                    // The insert result is not checked; success depends only on the image update
                    // that follows.
                    string ssql = "Insert into aplicativos (modulo, quandocriou) values ('" + sqltexto(nomeTemp) + "', strftime('%Y-%m-%d %H:%M:%S','now','localtime'))";
                    string erro = rodascalar(ssql, fconexaoap(), "sqlite");

                    string ssql2 = "Update aplicativos set image='" + sqltexto(nomeArquivo) + "' where modulo='" + sqltexto(nomeTemp) + "' and empresa='" + sqltexto(vl) + "'";
                    string erro3 = rodascalar(ssql2, fconexaoap(), "sqlite");
                    if (erro3 == "")
                    {
                        return Ok(new { type = true });
                    }
                    else
                    {
                        return Json(new { type = false, message = traduz("Erro ao subir imagem: " + erro3) });
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new { type = false });
            }
        }

        [HttpPost]
        public ActionResult duplicar([FromBody] SalvarInput Salvar)
        {
            // dados here is "target company||new module name"; the source module and source
            // company come from ContextManager.
            string[] vdados = Salvar.dados.Split("||");
            string rprojeto = vdados[0];
            string dprojeto = vdados[1];
            string emp = ContextManager.GetValue("modulo") ?? string.Empty;

            string vlemp = ContextManager.GetValue("lempresa") ?? string.Empty;
            string vdemp = ContextManager.GetValue("lempresa") ?? string.Empty;

            // Encontrar o nome
            var dt = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + sqltexto(dprojeto) + "' and empresa='" + sqltexto(rprojeto) + "'", fconexaoap(), "sqlite", "", "", 0);
            // Stops when the new module name already exists for the target company.
            if (dt != null && dt.Rows.Count > 0)
            {
                return Json(new { type = false, message = traduz("Erro, aplicativo j\xE1 existe na empresa: " + rprojeto) });
            }
            else if (!System.IO.Directory.Exists(mpathr() + "/" + rprojeto))
            {
                // Returns the company error when the target company folder is missing, before the
                // intranet copy is tried.
                return Json(new { type = false, message = traduz("Erro, empresa deve existir!") });
            }
            else if (!dentroDe(mpathr(), mpathr() + "/" + rprojeto) || !dentroDe(mpathr() + "/" + rprojeto + "/intranet", mpathr() + "/" + rprojeto + "/intranet/" + dprojeto))
            {
                // Rejects names that would resolve outside the root folder or outside the target
                // company's intranet folder.
                return Json(new { type = false, message = traduz("Nome de aplicativo inv\xE1lido.") });
            }
            else // Altera o projeto na tabela
            {
                // Creates the target files folder before the loop below copies module files into
                // it.
                if (!System.IO.Directory.Exists(mpathr() + "/" + rprojeto + "/files"))
                {
                    CreateDirectory1(mpathr() + "/" + rprojeto + "/files");
                }

                // Criar a pasta como se fosse o mesmo projeto
                CopyDirectory(mpathr() + "/" + vlemp + "/intranet/" + emp, mpathr() + "/" + rprojeto + "/intranet/" + dprojeto, 0);

                // The source module's intranet folder has already been copied under the new name;
                // this loop copies its data files next.
                string[] files = System.IO.Directory.GetFiles(mpathr() + "/" + vdemp + "/files/", "*.*");

                for (int i = 0, loopTo = files.Length - 1; i <= loopTo; i++)
                {
                    try
                    {
                        // Only files whose path contains "_<module>_" belong to the source module.
                        if (Microsoft.VisualBasic.Strings.InStr(files[i], "_" + emp + "_") > 0)
                        {
                            string ss = "";
                            // Walks backward to the last "/" to find where the file name starts;
                            // e.g. with module "vendas" and new name "compras", "log_vendas_x.txt"
                            // is copied as "log_compras_x.txt".
                            for (int ii = Microsoft.VisualBasic.Strings.Len(files[i]), loopTo1 = 1; ii >= loopTo1; ii -= 1)
                            {
                                if (Microsoft.VisualBasic.Strings.Mid(files[i], ii, 1) == "/")
                                {
                                    ss = Microsoft.VisualBasic.Strings.Mid(files[i], ii + 1);
                                    string destino = mpathr() + "/" + rprojeto + "/files/" + Microsoft.VisualBasic.Strings.Mid(Microsoft.VisualBasic.Strings.Replace(files[i], "_" + emp + "_", "_" + dprojeto + "_", 1, -1), ii + 1);
                                    // The new name is copied only when it resolves inside the
                                    // target files folder; an existing file is overwritten.
                                    if (dentroDe(mpathr() + "/" + rprojeto + "/files", destino))
                                    {
                                        System.IO.File.Copy(files[i], destino, true);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // Copying through a temporary table duplicates every column of the source row
                // while only empresa and modulo change. Dropping the table first keeps CREATE from
                // failing when a copy from an earlier run still exists.
                string cop = "DROP TABLE IF EXISTS temporary_table; CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM aplicativos WHERE modulo='" + sqltexto(emp) + "' and empresa='" + sqltexto(vdemp) + "';";
                cop = cop + "UPDATE temporary_table SET empresa='" + sqltexto(rprojeto) + "', modulo='" + sqltexto(dprojeto) + "';";

                cop = cop + "INSERT INTO aplicativos SELECT * FROM temporary_table";
                // The three statements run as one script, and a non-empty result is reported as a
                // duplication error.
                string erro = ExecutaSQLScalar(cop, fconexaoap(), "sqlite");
                if (erro != "")
                {
                    return Json(new { type = false, message = traduz("Erro ao duplicar: " + erro) });
                }
                return Json(new { type = true, message = traduz("Duplicado com sucesso!") });
            }
        }

        [HttpPost]
        public IActionResult Removeimagem()
        {
            try
            {
                // Clears only the image column for the module and the current company; the image
                // file stays on disk.
                var nomeTemp = Request.Query["nome"];
                string vl = ContextManager.GetValue("lempresa") ?? string.Empty;
                string ssql2 = "Update aplicativos set image='' where modulo='" + sqltexto(nomeTemp) + "' and empresa='" + sqltexto(vl) + "'";
                string erro3 = rodascalar(ssql2, fconexaoap(), "sqlite");
                if (erro3 == "")
                {
                    return Ok(new { type = true });
                }
                else
                {
                    return Json(new { type = false, message = traduz("Erro ao subir imagem: " + erro3) });
                }
            }
            catch (Exception ex)
            {
                return Json(new { type = false });
            }
        }

    }
}
