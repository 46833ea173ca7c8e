/*
 * Serves a page for editing one module's data table and its settings, plus the actions that save
 * rows and settings and upload a logo. Edicao works out the module and login from the query
 * string, then the form, then the stored context. It loads the module's row from aplicativos into
 * ViewBag, builds the group and connection-type dropdowns, reads the module's memo files, and
 * loads the table through pega_dados. btnsalvar turns "||"-separated field names and
 * "$$"-separated values into an UPDATE or an INSERT, and btnsalvarconfig writes the settings back
 * to aplicativos and query.memo. Both POST actions read the "modulo" value that Edicao stores in
 * the context, so Edicao has to run first.
 */
using System;
using System.Collections.Generic;
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    public class EdicaoController : BaseController
    {
        [HttpGet("Edicao")]
        
        public IActionResult Edicao()
        {
            ViewBag.adm = ContextManager.GetValue("adm");
            ContextManager.SetValue("id","");
            string _modulo = string.Empty;
            string _empresa;
            string _login;

            _modulo = Request.Query["modulo"].ToString();
            // A '+' in a query string decodes as a space, so the sender writes it as "||" and it
            // is turned back into '+' before decifrar decodes the value.
            _login = decifrar(Request.Query["login"].ToString().Replace("||","+"));
            // _empresa is always empty here, so the check below always takes the stored "lempresa"
            // value and the else branch is never reached.
            _empresa = "";

            // empresa
            if (String.IsNullOrEmpty(_empresa) || _empresa.Trim() == "")
                _empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            else
                ContextManager.SetValue("lempresa", _empresa);


            // Reading Request.Form throws when the request body is not form content, so the form
            // fallbacks are only tried after this check.
            if (Request.HasFormContentType)
            {
                if(Request.Form!=null && Request.Form.Count()>0)
                {
                    if (_modulo == "")
                        _modulo = Request.Form["modulo"].ToString();

                    // Trimming lets a value of only spaces from the "modulo" field fall through to
                    // "hmodulo".
                    if (_modulo.Trim() == "")
                        _modulo = Request.Form["hmodulo"].ToString();

                    // The form login is used only when the decoded query login is blank.
                    if (_login.Trim() == "")
                        _login = Request.Form["login"].ToString();
                }
            }

            if (_modulo == "")
                _modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            ContextManager.SetValue("modulo", _modulo);

            if (_login.Trim() == "")
                _login = ContextManager.GetValue("login") ?? string.Empty;
            // With no login from the query, the form or the context, the user is sent to the
            // modulos_sair action.
            if (string.IsNullOrEmpty(_login))
                return this.RedirectToAction("modulos_sair");

            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.", false);
                // The message is the answer: the response has started, so no view can follow it.
                return new EmptyResult();
            }
                                    
            // These two lists give the same names in the same order as the list in
            // btnsalvarconfig. That action pairs each incoming value with a name by position, so
            // index 4 is btsql.
            ViewBag.campos = "amigavel,tipoconexao,tconexao,txtsenha,btsql,chave,bfiltro,lstgrupo,ordem";
            ViewBag.ccheck = "outrajanela,ismobile,ismobile0,desativar,ocultarcabec,ocultarpesquisa,ocultarnovo";
            // Quotes in the module name are doubled so the name stays inside the SQL literal. When
            // no row is found, every ViewBag value below falls back to "" or false.
            DataTable dtm = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + _modulo.Replace("'", "''") + "'", fconexaoap(), "sqlite", "", "", 0);

            //lstgrupo
            string vlstgrupo = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["lstgrupo"], "") : "";
            ViewBag.grupoold = vlstgrupo;

            ViewBag.amigavel = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["amigavel"], "") : "";
            ViewBag.txtsenha = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["txtsenha"], "") : "";
            ViewBag.ordem = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["ordem"], "") : "";

            //tipoconexao
            string tpconex = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["tipoconexao"], "") : "";
            // ToString on a DBNull cell gives "", and sbool turns that into the boolean the view's
            // checkbox needs.
            ViewBag.ocultarnovo = dtm != null && dtm.Rows.Count > 0 ? sbool(dtm.Rows[0]["ocultarnovo"].ToString()) : false;
            ViewBag.ocultarcabec = dtm != null && dtm.Rows.Count > 0 ? sbool(dtm.Rows[0]["ocultarcabec"].ToString()) : false;
            ViewBag.ocultarpesquisa = dtm != null && dtm.Rows.Count > 0 ? sbool(dtm.Rows[0]["ocultarpesquisa"].ToString()) : false;
            // pocultarpesquisa keeps the raw text of ocultarpesquisa next to the boolean form set
            // just above.
            ViewBag.pocultarpesquisa = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["ocultarpesquisa"].ToString(), "") : "";
            // ViewBag.key holds the module's key column name, and it is used further down to set a
            // primary key on the loaded table.
            ViewBag.key = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["chave"], "") : "";
            ViewBag.bfiltro = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["bfiltro"], "") : "";
            ViewBag.btsql = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["btsql"], "") : "";
            ViewBag.tconexao = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["tconexao"], "") : "";
            
            ViewBag.desativar = dtm != null && dtm.Rows.Count > 0 ? sbool(dtm.Rows[0]["desativar"].ToString()) : false;
            ViewBag.ismobile = dtm != null && dtm.Rows.Count > 0 ? sbool(dtm.Rows[0]["ismobile"].ToString()) : false;
            ViewBag.ismobile0 = dtm != null && dtm.Rows.Count > 0 ? sbool(dtm.Rows[0]["ismobile0"].ToString()) : false;
            ViewBag.outrajanela = dtm != null && dtm.Rows.Count > 0 ? sbool(dtm.Rows[0]["outrajanela"].ToString()) : false;

            string imgUsuario = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["logo"], "") : "";

            // A path like "./logo.png" becomes "~/logo.png". The image URL and its 45x45 size are
            // set only when that file exists on the site.
            string pasta = imgUsuario.Replace("./", "~/");
            if (ArquivoDoSiteExiste(pasta))
            {
                ViewBag.imgUsuarioImageUrl = pasta;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            //grupos

            var lstgrupo = new List<SelectListItem>();

            // "Geral" is always the first entry. The query then adds each distinct, non-empty
            // group name of the company once, because of the group by.
            lstgrupo.Insert(lstgrupo.Count(), new SelectListItem { Value = "Geral", Text = "Geral" });
            DataTable dtmgrupo = ExecutaSQLDataTable("Select nome from grupos where empresa='" + _empresa.Replace("'", "''") + "' group by nome", fconexaogr(), "sqlite", "", "", 0);
            if (dtmgrupo != null)
            {
                for (int i = 0; i <= dtmgrupo.Rows.Count - 1; i++)
                {
                    if (dtmgrupo.Rows[i][0].ToString() != "")
                        lstgrupo.Insert(lstgrupo.Count(), new SelectListItem { Value = dtmgrupo.Rows[i][0].ToString(), Text = dtmgrupo.Rows[i][0].ToString() });
                }
            }

            // A stored group that matches an entry is preselected, and one with no match leaves
            // nothing selected. An empty stored group selects "Geral".
            if (vlstgrupo != "")
            {
                SelectListItem s = lstgrupo?.Where(x => x.Value == vlstgrupo)?.FirstOrDefault();
                if (s != null) { s.Selected = true; }
            }
            else
            {
                SelectListItem s = lstgrupo?.First();
                if (s != null) { s.Selected = true; }
            }
            ViewBag.lstgrupo = lstgrupo;

            //menu html

            var thtml = "";
            //montamos grupos de dashboards
            string path = mpath("")+"/intranet/" +_modulo+ "/query.memo";
            // The lines of query.memo are joined with spaces, so the lines "a" and "b" give " a  b
            // ". When the file is missing, ViewBag.thtml is never set.
            if (System.IO.File.Exists(path))
            {
                StreamReader sr = new StreamReader(path);
                while (sr.Peek() != -1)
                {
                    thtml = thtml + " " + sr.ReadLine() + " ";
                }
                sr.Close();

                ViewBag.thtml = thtml;
            };

            //tipodbs
            var drdbs = new List<SelectListItem>();

            // The later inserts shift earlier entries. Index 6 first holds Firebird, then SQLite
            // is inserted there, and so on. The final order is "", Oledb, SQL, Oracle, MySQL,
            // Postgre, SQLite, GoogleDrive, Oledb, Odbc, Firebird.
            drdbs.Insert(0, new SelectListItem { Value = "", Text = "" });
            drdbs.Insert(1, new SelectListItem { Value = "Oledb", Text = "Oledb" });
            drdbs.Insert(2, new SelectListItem { Value = "SQL", Text = "SQL" });
            drdbs.Insert(3, new SelectListItem { Value = "Oracle", Text = "Oracle" });
            drdbs.Insert(4, new SelectListItem { Value = "MySQL", Text = "MySQL" });
            drdbs.Insert(5, new SelectListItem { Value = "Postgre", Text = "Postgre" });
            drdbs.Insert(6, new SelectListItem { Value = "Firebird", Text = "Firebird" });
            drdbs.Insert(6, new SelectListItem { Value = "SQLite", Text = "SQLIte" });
            drdbs.Insert(7, new SelectListItem { Value = "GoogleDrive", Text = "GoogleDrive" });
            drdbs.Insert(8, new SelectListItem { Value = "Oledb", Text = "Oledb" });
            drdbs.Insert(9, new SelectListItem { Value = "Odbc", Text = "Odbc" });
            // For a stored "Oledb", FirstOrDefault picks the first of its two entries. A stored
            // type that matches no entry leaves nothing selected, and an empty one selects the
            // blank first entry.
            if (tpconex != "")
            {
                SelectListItem s = drdbs?.Where(x => x.Value == tpconex)?.FirstOrDefault();
                if (s != null) { s.Selected = true; }
            }
            else
            {
                SelectListItem s = drdbs?.First();
                if (s != null) { s.Selected = true; }
            }
            ViewBag.tipoconexao = drdbs;

            //acesso a empresas
            var drempresas = new List<SelectListItem>();

            string _emp = reademps();
            if (ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("login")!="adm" && ContextManager.GetValue("login")!="master")            
                _emp = ContextManager.GetValue("lempresa") ?? string.Empty;

            ViewBag.empresa = _empresa;
            ViewBag.modulo = _modulo;

            string queryline="";
            // query_combo.memo is joined in the same space-separated way as query.memo and then
            // trimmed before it reaches the view.
            string path2 = mpath("") + "/intranet/" + _modulo + "/query_combo.memo";
            if (System.IO.File.Exists(path2))
            {
                StreamReader sr = new StreamReader(path2);
                while (sr.Peek() != -1)
                    queryline = queryline + " " + sr.ReadLine() + " ";

                sr.Close();
            }
            queryline =queryline.Trim();
            ViewBag.query_combo = queryline;

            queryline.Replace("<p>", "");
            queryline.Replace("</p>", "");
            queryline.Replace("/n", "");

            ViewBag.editar = "";
            // btnsalvar also checks its field names against the table that pega_dados returns with
            // these same arguments.
            DataTable dt = pega_dados("","dic",null);
            // Only an empty string stops the page here. A null ViewBag.id does not equal "" under
            // dynamic comparison, so the page carries on.
            if(ViewBag.id=="")
            {
                ViewBag.MensagemNotificacao = traduz("Chave primária requerida!");
                msg(traduz("Chave primária requerida!"), "alerta2");
                ViewBag.TableData = null;
                return View();
            }
            
            if (dt != null)
            {
                try
                {
                    // Setting the primary key can fail, for example when the column does not exist
                    // or its values repeat. Any such failure is swallowed, so the page still
                    // renders without the key.
                    if (ViewBag.key != "")
                    {
                        dt.Constraints.Add("key", dt.Columns[ViewBag.key], true);

                    }
                }
                catch { }
                // Column names are joined with "||", so columns id and nome give "id||nome".
                // btnsalvar splits its field list on that same separator.
                string fld = "";
                for (int i = 0; i <= dt.Columns.Count - 1; i++)
                {
                    string vfld = snull(dt.Columns[i].ColumnName, "");
                    if (fld != "")
                        fld += "||";
                    fld += vfld;

                }

                ViewBag.fields = fld;
            }
            ViewBag.TableData = dt;
            return View();
        }
        [HttpPost]
        public async Task<IActionResult> UploadLogo()
        {
            try
            {
                // Only the first uploaded file is used. With no file, this throws and the catch
                // returns success false.
                IFormFile file = Request.Form.Files[0];
                List<string> fileToZip = new List<string>();

                string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                // GetFileName drops any folder part of the client's file name. The extension is
                // lowercased first, so "LOGO.PNG" passes the allowed list.
                string fname = Path.GetFileName(file.FileName);
                string ext = Path.GetExtension(fname).ToLowerInvariant();
                if (!new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico" }.Contains(ext))
                    return Json(new { success = false, message = traduz("Tipo de arquivo inválido.") });
                string pasta = mpath("")+"/"+ empresa+"/images" + @"\" + fname;
                StringValues nome = Request.Query["nome"];
                fileToZip.Add(pasta);

                // An empty string from sobe means the upload worked, and any other text is the
                // error shown to the user.
                string bresult = await sobe(pasta, file);

                if (bresult != "")
                    return Json(new { success = false, message = traduz("Erro ao subir imagem: " + bresult) });

                //vamos a gravação
                string sql = "Update aplicativos set image='" + fname.Replace("'", "''") + "' where aplicativo='" + ((string)nome ?? "").Replace("'", "''") + "' and empresa='" + empresa.Replace("'", "''") + "'";
                string aviso = rodascalar(sql, fconexaoap(), "sqlite");

                if (aviso=="")                   
                    return Ok(new { success = true });                

                return Json(new { success = false, message = traduz("Erro ao subir imagem: " + aviso) });

            }
            catch (Exception)
            {
                return Json(new { success = false });
            }
        }
        [HttpPost]
        public ActionResult btnsalvar([FromBody] SalvarInput Salvar)
        {

            int id = 1;
            // Values are split on "$$" and field names on "||", and the two arrays are paired by
            // index.
            var dados = Salvar.dados.Split("$$");
            var campos = Salvar.campos.Split("||");

            string filtro = "";
            // Every field listed in the comma-separated chave adds a quoted condition. For chave
            // "id", campos ["id","nome"] and dados ["7","Ana"], the filter is " where id='7'".
            for (int i = 0; i <= campos.Length - 1; i++)
            {
                if (Salvar.chave.Split(",").Contains(campos[i]))
                {
                    if (filtro == "")
                        filtro += " where ";
                    else
                        filtro += " and ";
                    filtro += campos[i] + "='" + dados[i].Replace("'", "''") + "'";
                }
            }

            if (Salvar.chave == "")
            {
                return Json(new { success = false, message = "Chave primária não definida!"});
            }
            if (Salvar.btsql == "")
            {
                return Json(new { success = false, message = "Tabela não definida!" });
            }

            // The posted table name must equal the btsql stored for the module in the context, so
            // only that module's configured table can be written.
            string _modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            DataTable dtm = ExecutaSQLDataTable("Select btsql from aplicativos where modulo='" + _modulo.Replace("'", "''") + "'", fconexaoap(), "sqlite", "", "", 0);
            string tabela = dtm != null && dtm.Rows.Count > 0 ? snull(dtm.Rows[0]["btsql"], "") : "";
            if (tabela == "" || Salvar.btsql != tabela)
            {
                return Json(new { success = false, message = "Tabela inválida!" });
            }

            DataTable dt = pega_dados("", "dic",null);
            // Every field must be a column of the loaded table, and there must be at least as many
            // values as fields.
            if (dt == null || campos.Any(c => !dt.Columns.Contains(c)) || dados.Length < campos.Length)
            {
                return Json(new { success = false, message = "Campos inválidos!" });
            }
            string sql = "";
            string _login = ContextManager.GetValue("login") ?? string.Empty;
            string sqlc = "";

            //alterar
            try
            {
                for (int i = 0; i <= campos.Length - 1; i++)
                {
                    // SET pairs are built only while Session("id") equals "not", and the "id"
                    // field is always left out.
                    if (Session("id") == "not" && campos[i] != "id")
                    {
                        string ch = "'";
                        string v = dados[i].Replace("'", "''");
                        if (dt != null)
                        {
                            // Double and Int32 columns are written without quotes, with a comma
                            // turned into a dot, so "3,5" becomes 3.5. The result must then parse
                            // as an invariant-culture number, or the request is rejected.
                            if (dt.Columns[campos[i]].DataType == typeof(Double) || dt.Columns[campos[i]].DataType == typeof(Int32)
                                    || dt.Columns[campos[i]].DataType == typeof(int))
                            {
                                v = v.Replace(",", ".");
                                ch = "";
                            }
                            // Read-only and auto-increment columns are left out of the SET list.
                            if (dt.Columns[campos[i]].ReadOnly || dt.Columns[campos[i]].AutoIncrement)
                            {
                                continue;
                            }
                            if (ch == "" && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                                return Json(new { success = false, message = "Valor inválido: " + campos[i] });
                            //campos existentes no auto incremento
                        }
                        if (sqlc != "")
                            sqlc += ",";
                        sqlc += campos[i] + "=" + ch + v + ch;
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
            // When the posted fields include a key field, the row is updated. Otherwise a new row
            // is inserted.
            if (filtro != "")
            {
                string sqli = "Update " + Salvar.btsql + " set " + sqlc+filtro;

                string cn = pega_conexao();
                string tpcon = pega_tipo();


                // The statement is logged before it runs, so it is logged even when it fails.
                grava_log(cn, tpcon, sqli);


                string aviso = rodascalar(sqli, cn, tpcon);
                
                if (aviso != "")
                    return Json(new { success = false, message = aviso });
    
                return Json(new {success=true,message=traduz("Salvo com sucesso!") });
            }

            //insert
            

            if(dt!=null && dt.Rows.Count > 0)
            {
                dt.DefaultView.Sort = Salvar.chave + " desc";
                // The next id is the largest key value plus one, so keys 3, 9 and 4 give 10. A key
                // value that is not an integer makes int.Parse throw here.
                id = dt.Rows.Cast<DataRow>().Max(r => int.Parse(r[Salvar.chave].ToString())) +1;
            }

            // Values are written in the order of campos with no column list, so campos must match
            // the table's columns in count and order.
            for (int i = 0; i <= campos.Length - 1; i++)
            {
                string ch = "'";
                if (dt.Columns[campos[i]].DataType == typeof(Double) || dt.Columns[campos[i]].DataType == typeof(Int32)
                                    || dt.Columns[campos[i]].DataType == typeof(int))
                    ch = "";
                
                string v = dados[i].Replace("'", "''");
                if (campos[i] == Salvar.chave)
                    v = id.ToString();
                else if (ch == "" && !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return Json(new { success = false, message = "Valor inválido: " + campos[i] });

                if (sql != "")
                    sql += ",";
                sql += ch + v + ch ;
            }

            string sql1 = "Insert into " + Salvar.btsql + " values (" + sql + ")";

            string aviso2 = rodascalar(sql1, pega_conexao(), pega_tipo());

            if (aviso2 != "")
                return Json(new { success = false, message = aviso2});

            return Json(new {success=true,message=traduz("Salvo com sucesso!") });


        }

        [HttpPost]
        public ActionResult fexcluir([FromBody] NomeDashboardInput Salvar)
        {

            return Json(new { success = true, message = traduz("Excluído com sucesso!") });


        }

        [HttpPost]
        public ActionResult btnsalvarconfig([FromBody] SalvarInput Salvar)
        {
            // The values are matched to these names by position, so the client must send them in
            // this exact order. A shorter value list makes the indexing throw.
            var campos = "amigavel,tipoconexao,tconexao,txtsenha,btsql,chave,bfiltro,lstgrupo,ordem";
            campos += ",outrajanela,ismobile,ismobile0,desativar,ocultarcabec,ocultarpesquisa,ocultarnovo";
            var gcampos = Strings.Split(campos, ",");
            var dados = Strings.Split(Salvar.dados, "$$");

            string filtro = "";
            if (Salvar.chave == "")
            {
                return Json(new { success = false, message = "Chave primária não definida!" });
            }
            // Index 4 of the values is btsql, the position of the table name in the list above.
            if (string.IsNullOrEmpty(dados[4]))
            {
                return Json(new { success = false, message = "Tabela não definida!" });
            }

            for (int i = 0; i <= gcampos.Length - 1; i++)
            {
                if (gcampos[i]!="thtml")
                {
                    var v = dados[i];
                    if (filtro != "")
                        filtro += ",";
                    filtro += "'" + v + "'";
                }
            }
            string _login = ContextManager.GetValue("login") ?? string.Empty;
            string sql = "";

            //salvar aplicativo

            //alterar
            for (int i = 0; i <= gcampos.Length - 1; i++)
            {
                // Every setting is written as quoted text, including the checkbox values, with any
                // quotes doubled.
                if (gcampos[i] != "thtml")
                {
                    var v = dados[i].Replace("'", "''");
                    if (sql != "")
                        sql += ",";
                    sql += gcampos[i] + "='" + v + "'";
                }
            }
            string _empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            string _modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            // Only the aplicativos row for the module and company held in the context is changed.
            string sqli = "Update aplicativos set " + sql + " where modulo='" + _modulo.Replace("'", "''") + "' and empresa='" + _empresa.Replace("'", "''") + "'";
            string aviso = rodascalar(sqli, fconexaoap(), "sqlite");
            // The statement is logged after it runs and whatever its outcome.
            grava_log("sqli", sqli);
            if (aviso != "")
                return Json(new { success = false, message = aviso });

            //salva query dashboard
            string vhtml = Salvar.thtml;
            string path = mpath("") + "/intranet/" + _modulo + "/query.memo";
            // query.memo is overwritten only when the intranet folder exists and the trimmed thtml
            // is not empty. A blank thtml leaves any existing file unchanged. If the module's own
            // folder is missing, the StreamWriter throws.
            if (System.IO.Directory.Exists(mpath("") + "/intranet") & !string.IsNullOrEmpty(Strings.Trim(vhtml)))
            {
                // chama o construtor StreamWriter que cria o arquivo
                StreamWriter sw = new StreamWriter(path, false);
                // Escreve uma string no arquivo
                sw.WriteLine(Strings.Trim(vhtml));
                // Fecha o arquivo
                sw.Close();
            }

            return Json(new { success = true, message = traduz("Salvo com sucesso!") });
        }
    }
}
