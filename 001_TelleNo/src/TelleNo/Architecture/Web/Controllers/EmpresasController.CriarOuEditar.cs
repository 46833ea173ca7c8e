/*
 * Serves the company create-or-edit page. On every call, even before any login is checked, it
 * makes sure seven .db files under BIWebIAdb exist by renaming a _novo copy into place for each
 * missing one. It then runs ALTER TABLE statements that add columns to aplicativos and empresas,
 * and turns a REAL language column into TEXT. Next it resolves the company from nome or
 * ContextManager, and the login from the query string, the form and ContextManager in turn,
 * redirecting when no login is found and stopping early when validacao returns "-2". Otherwise it
 * fills ViewBag from config.ini and the user's records, handles a bloquear request only after
 * CaminhoDentroDaBase accepts the modulos.ini path, and renders the view after carrega loads the
 * company.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TelleNo.Architecture.Web.Controllers;
using System.Drawing;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Web;
using System.Data.Common;
using System.Linq;
using Microsoft.CSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Localization;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class EmpresasController : BaseController
    {
        /// <summary>
        /// Returns a redirect when no login resolves. Otherwise it returns the CriarouEditar view,
        /// also after the license message and after a bloquear request has written its response
        /// text.
        /// </summary>
        public IActionResult CriarOuEditar(string nome)
        {
            string vmodulo = "";

            // The per-file renames run only when at least one of the seven databases is missing.
            // Each inner check then moves just that file's _novo copy into place and leaves
            // existing files untouched.
            if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/User.db") || !System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Config.db")
                || !System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Aplicativos.db") || !System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Conexoes.db")
                || !System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Empresas.db") || !System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Usuarios_Projetos.db")
                || !System.IO.File.Exists(mpathr() + "/../BIWebIAdb/CenariosBI.db"))
            {
                if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/User.db"))
                {
                    // File.Move throws when the _novo source is absent. These moves sit outside
                    // any try, so a missing database with no _novo copy makes the whole request
                    // fail.
                    System.IO.File.Move(mpathr() + "/../BIWebIAdb/User_novo.db", mpathr() + "/../BIWebIAdb/User.db");
                }
                if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Config.db"))
                {
                    System.IO.File.Move(mpathr() + "/../BIWebIAdb/Config_novo.db", mpathr() + "/../BIWebIAdb/Config.db");
                }
                if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Aplicativos.db"))
                {
                    System.IO.File.Move(mpathr() + "/../BIWebIAdb/Aplicativos_novo.db", mpathr() + "/../BIWebIAdb/Aplicativos.db");
                }
                if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Conexoes.db"))
                {
                    System.IO.File.Move(mpathr() + "/../BIWebIAdb/Conexoes_novo.db", mpathr() + "/../BIWebIAdb/Conexoes.db");
                }
                if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Empresas.db"))
                {
                    System.IO.File.Move(mpathr() + "/../BIWebIAdb/Empresas_novo.db", mpathr() + "/../BIWebIAdb/Empresas.db");
                }
                if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Usuarios_Projetos.db"))
                {
                    System.IO.File.Move(mpathr() + "/../BIWebIAdb/Usuarios_Projetos_novo.db", mpathr() + "/../BIWebIAdb/Usuarios_Projetos.db");
                }
                if (!System.IO.File.Exists(mpathr() + "/../BIWebIAdb/CenariosBI.db"))
                {
                    System.IO.File.Move(mpathr() + "/../BIWebIAdb/CenariosBI_novo.db", mpathr() + "/../BIWebIAdb/CenariosBI.db");
                }
            }

            // These statements run on every call. They all share one try, so if any call throws,
            // the statements after it are skipped and the empty catch discards the error.
            try
            {
                // This is the only statement in the method sent to aplicativos through
                // fconexaoap(); every other ALTER goes to empresas through fconexaoemp().
                string sql = "ALTER TABLE aplicativos ADD COLUMN fechado TEXT";
                string retorno = rodascalar(sql, fconexaoap(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN gptkey TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN antkey TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN geminikey TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN gptplus TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN chatgpt TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN exigirdias TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN whatsappInstanciaKey TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN lstgrupoe TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN tipoIntegracaoWhatsApp TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiUrl TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiClientToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiInstanceId TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiInstanceToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN tokenfree TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN metaPhoneNumberId TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN metaAccessToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN metaWebhookVerifyToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN metaApiVersion TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN metaAppSecret TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN metaTemplateAlerta TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN metaTemplateIdioma TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN metaWabaId TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN deepkey TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "PRAGMA table_info(empresas);";
                DataTable dt = ExecutaSQLDataTable(sql, fconexaoemp(), "sqlite");
                string col_type = "";
                foreach (DataRow dr in dt.Rows)
                {
                    if (dr["name"].ToString().ToLower() == "language")
                    {
                        col_type = dr["type"].ToString().ToUpper();
                        // A REAL language column is dropped and re-added as TEXT, which discards
                        // the values it held. A column of any other type is left as it is, so once
                        // the column is TEXT later requests do nothing here.
                        if (col_type == "REAL")
                        {
                            sql = "ALTER TABLE empresas DROP COLUMN language;";
                            retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                            sql = "ALTER TABLE empresas ADD COLUMN language TEXT;";
                            retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                        }
                        break;
                    }
                }
            }
            catch
            {
            }



            string vretorno;
            string klogin;
            string ksenha;
            string vlogo;
            string vpmenu;

            vretorno = "";
            // lempresa is not declared in this method, so it is class-level state. It is read
            // again below for the bloquear message and passed on to carrega.
            lempresa = nome;
            ViewBag.txtNomeEmpresaEnabled = "";

            grava_log("lempresa", lempresa, "", 1);

            // A null or blank nome falls back to the company held by ContextManager. The text
            // "Selecione uma empresa" counts as no company, so lempresa ends as "".
            if (lempresa == null || lempresa.Trim() == "")
            {
                lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                if (lempresa == "Selecione uma empresa")
                {
                    lempresa = "";
                }
            }
            else
            {
                ContextManager.SetValue("lempresa", lempresa);
            }

            // txtNomeEmpresaEnabled ends as "" when no company resolves, "false" when the company
            // came only from ContextManager, and "true" when nome was passed, because the check
            // below overrides the "false". Example: nome null with "Loja1" in context gives
            // "false"; nome "Loja1" gives "true".
            if (!string.IsNullOrEmpty(lempresa))
            {
                ContextManager.SetValue("dtdados", null);
                ContextManager.SetValue("lempresa", lempresa);
                ViewBag.txtNomeEmpresa = lempresa;
                ViewBag.txtNomeEmpresaEnabled = "false";
            }

            if (nome != null && nome != "")
            {
                ViewBag.txtNomeEmpresaEnabled = "true";
            }
            // Repeats most of the empresas column additions from the first block; the two uazapi
            // columns appear only here. Because they are last, they are reached only when no
            // earlier statement in this try throws.
            try
            {
                string sql = "ALTER TABLE empresas ADD COLUMN gptkey TEXT";
                string retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN gptplus TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN chatgpt TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN exigirdias TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN whatsappInstanciaKey TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN lstgrupoe TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN tipoIntegracaoWhatsApp TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiUrl TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiClientToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiInstanceId TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN zapiInstanceToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN tokenfree TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaPhoneNumberId TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaAccessToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaWebhookVerifyToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaApiVersion TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaAppSecret TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaTemplateAlerta TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaTemplateIdioma TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");

                sql = "ALTER TABLE empresas ADD COLUMN metaWabaId TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN uazapiUrl TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
                sql = "ALTER TABLE empresas ADD COLUMN uazapiInstanceToken TEXT";
                retorno = rodascalar(sql, fconexaoemp(), "sqlite");
            }
            catch
            {
            }

            // loadingtransp is read as a whole-number percentage and turned into a fraction, e.g.
            // "75" gives 0.75. A non-integer value makes int.Parse throw FormatException, and
            // nothing here catches it.
            vretorno = cread(mpathr() + "//config.ini", "loadingtransp", "", 0).Trim();

            if (vretorno != "")
            {
                ViewBag.transp = int.Parse(vretorno) / 100.0;
            }

            vretorno = cread(mpathr() + "//config.ini", "biweb", "BI Web").Trim();
            ViewBag.LabelmText = vretorno;

            // cardcolor may be any string ColorConverter accepts, such as a colour name or
            // "#FF8000", which yields r=255, g=128 and bx=0. The blue component is stored in
            // ViewBag.bx.
            vretorno = cread(mpathr() + "//config.ini", "cardcolor", "").Trim();
            if (vretorno != "")
            {
                ColorConverter converter = new ColorConverter();
                object colorValue = converter.ConvertFromString(vretorno);
                if (colorValue != null)
                {
                    Color color = (Color)colorValue;
                    ViewBag.r = color.R;
                    ViewBag.g = color.G;
                    ViewBag.bx = color.B;
                }
            }
            ViewBag.ccVisible = false;

            // Module, password and login are resolved in the same order: query string first, then
            // the form, then ContextManager. The module also tries the hmodulo form field when
            // modulo is blank.
            if ((string)Request.Query["modulo"] != null)
            {
                vmodulo = Request.Query["modulo"];
            }
            if ((string)Request.Query["senha"] != null)
            {
                ksenha = Request.Query["senha"];
            }
            else
            {
                ksenha = "";
            }
            if ((string)Request.Query["login"] != null)
            {
                klogin = Request.Query["login"];
            }
            else
            {
                klogin = "";
            }
            // Request.Form is read only when the request has a form content type, because reading
            // it otherwise throws InvalidOperationException.
            if (Request.HasFormContentType == true && Request.Form != null && Request.Form.Count() > 0)
            {

                if (vmodulo == "")
                {
                    vmodulo = Request.Form["modulo"].ToString();
                }
                if (vmodulo.Trim() == "")
                {
                    vmodulo = Request.Form["hmodulo"].ToString();
                }
                if (ksenha.Trim() == "")
                {
                    ksenha = Request.Form["senha"].ToString();
                }

                // The password falls back to ContextManager only inside this form branch. A
                // request without form content keeps the query value or "".
                if (ksenha.Trim() == "")
                {
                    ksenha = ContextManager.GetValue("senha") ?? string.Empty;
                }

                if (klogin.Trim() == "")
                {
                    klogin = Request.Form["login"].ToString();
                }
            }
            // This compares against exactly "", so a whitespace-only module taken from the form is
            // kept rather than replaced from ContextManager.
            if (vmodulo == "")
            {
                vmodulo = ContextManager.GetValue("modulo") ?? string.Empty;
            }
            if (klogin.Trim() == "")
            {
                klogin = ContextManager.GetValue("login") ?? string.Empty;
            }

            // A login is required before anything else is shown. Without one the user is sent to
            // Modulos_sair, and this happens before the license check.
            if (string.IsNullOrEmpty(klogin))
            {
                return RedirectToAction("Modulos_sair");
            }

            // When validacao reports "-2", the view is returned with only the message. The menus,
            // user image, drop-downs and company data set below are absent, so the view must cope
            // without those ViewBag entries.
            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.");
                return View("~/Views/Empresas/CriarouEditar.cshtml");
            }

            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mempresasVisible = true;

            // The stored logo path is made app-relative by replacing "./" with "~/". When that
            // file is not found, the default user picture is used at the same 45 by 45 size.
            string vpathimapesusu = readu("logo", klogin).Replace("./", "~/");
            if (ArquivoDoSiteExiste(vpathimapesusu))
            {
                ViewBag.imgUsuarioImageUrl = vpathimapesusu;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png"; ;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            vpmenu = mpath("");
            // From here klogin holds the deciphered amigavel value read for the login, not the
            // login itself. The full text goes to the tooltip, and text longer than 15 characters
            // is cut to 15 plus "...", e.g. a 20-character name keeps its first 15.
            klogin = decifrar(readu("amigavel", klogin));

            ViewBag.Lblusuariotooltip = klogin;
            if (klogin.Length > 15)
            {
                klogin = klogin.Substring(0, 15) + "...";
            }
            // lblusuarioText is filled from the stored login only when nothing has set it yet.
            if (string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText)))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }
            // new SelectList("") enumerates the characters of an empty string, so ToList starts
            // empty and the inserts at 0 to 3 build the list in order. The blank first entry lets
            // the view show no language selected.
            List<SelectListItem> languages = new SelectList("").ToList();
            languages.Insert(
              0,
              new SelectListItem
              {
                  Value = "",
                  Text = ""

              });
            languages.Insert(
              1,
              new SelectListItem
              {
                  Value = "pt-br",
                  Text = "Português"
              });

            languages.Insert(
              2,
              new SelectListItem
              {
                  Value = "en",
                  Text = "English"

              });

            languages.Insert(
              3,
              new SelectListItem
              {
                  Value = "es",
                  Text = "Spanish"

              });

            ViewBag.language = new SelectList(languages, "Value", "Text");

            // Same pattern with 16 entries at indices 0 to 15, each with Value equal to Text. Each
            // index must not exceed the current count, because List.Insert throws
            // ArgumentOutOfRangeException past the end.
            List<SelectListItem> tbinfo = new SelectList("").ToList();
            tbinfo.Insert(
              0,
              new SelectListItem
              {
                  Value = "",
                  Text = ""

              });
            tbinfo.Insert(
              1,
              new SelectListItem
              {
                  Value = "SQL",
                  Text = "SQL"
              });

            tbinfo.Insert(
              2,
              new SelectListItem
              {
                  Value = "MySQL",
                  Text = "MySQL"

              });
            tbinfo.Insert(
              3,
              new SelectListItem
              {
                  Value = "Access",
                  Text = "Access"

              });
            tbinfo.Insert(
              4,
              new SelectListItem
              {
                  Value = "Firebird",
                  Text = "Firebird"

              });

            tbinfo.Insert(
              5,
              new SelectListItem
              {
                  Value = "Oracle",
                  Text = "Oracle"
              });

            tbinfo.Insert(
              6,
              new SelectListItem
              {
                  Value = "Postgre",
                  Text = "Postgre"
              });

            tbinfo.Insert(
              7,
              new SelectListItem
              {
                  Value = "Sybase",
                  Text = "Sybase"
              });

            tbinfo.Insert(
              8,
              new SelectListItem
              {
                  Value = "SQLite",
                  Text = "SQLite"
              });
            tbinfo.Insert(
              9,
              new SelectListItem
              {
                  Value = "Excel",
                  Text = "Excel"

              });
            tbinfo.Insert(
              10,
              new SelectListItem
              {
                  Value = "Excel - Google Drive Spreadsheet",
                  Text = "Excel - Google Drive Spreadsheet"

              });
            tbinfo.Insert(
              11,
              new SelectListItem
              {
                  Value = "csv",
                  Text = "csv"
              });
            tbinfo.Insert(
              12,
              new SelectListItem
              {
                  Value = "txt",
                  Text = "txt"
              });
            tbinfo.Insert(
              13,
              new SelectListItem
              {
                  Value = "json",
                  Text = "json"
              });
            tbinfo.Insert(
              14,
              new SelectListItem
              {
                  Value = "ODBC",
                  Text = "ODBC"
              });
            tbinfo.Insert(
              15,
              new SelectListItem
              {
                  Value = "OLEDB",
                  Text = "OLEDB"
              });
           
            ViewBag.ddlStringConexaoUsu = new SelectList(tbinfo, "Value", "Text");

            // A non-empty bloquear value turns the call into a JSON-typed response that sets the
            // company's block flag. The method then falls through, loads the company and still
            // returns the view.
            if ((string)Request.Query["bloquear"] != null && Request.Query["bloquear"] != "")
            {
                Response.Clear();
                Response.ContentType = "application/json; charset=utf-8";
                // The path takes the company from Session. CaminhoDentroDaBase rejects it when
                // segments such as ".." resolve outside mpathr(), and in that case nothing is
                // written and no message is sent.
                string vpathmodulos = @mpathr() + "/" + Session("lempresa") + "/modulos.ini";
                if (CaminhoDentroDaBase(mpathr(), vpathmodulos))
                {
                    write(vpathmodulos, "bloquear", Request.Query["bloquear"], mpathr(), "");
                    ContextManager.SetValue("dtdados", null);
                    // Only the exact value "sim" is reported as a block. Any other non-empty value
                    // is written as given and reported as an unblock.
                    if (Request.Query["bloquear"] == "sim")
                    {
                        respwrite("Empresa: " + lempresa + " bloqueada com sucesso!");

                    }
                    else
                    {
                        respwrite("Empresa: " + lempresa + " desbloqueada com sucesso!");
                    }
                }
            }

            // With a company resolved, carrega loads it. Otherwise an empty lstgrupoe list is
            // supplied so the view still has a list to bind.
            vlogo = lempresa;
            if (vlogo != null && vlogo != "")
            {
                carrega(vlogo);
            }
            else
            {
                List<SelectListItem> Selectlstgrupoe = new SelectList("").ToList();
                ViewBag.lstgrupoe = new SelectList(Selectlstgrupoe, "Value", "Text", Selectlstgrupoe);
            }
            return View("~/Views/Empresas/CriarouEditar.cshtml");
        }

        /// <summary>
        /// Returns true when caminho, after its relative segments are resolved, lies under
        /// basePath; the comparison ignores case.
        /// </summary>
        private static bool CaminhoDentroDaBase(string basePath, string caminho)
        {
            // Appending "/" and then trimming all trailing separators before adding exactly one
            // makes "/srv/app" and "/srv/app/" both "/srv/app/". The trailing separator stops a
            // sibling such as "/srv/app2/x" from matching. A null basePath is treated as "" and
            // resolves to the root.
            string vbase = Path.GetFullPath((basePath ?? "") + "/");
            vbase = vbase.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Example: "/srv/app/../other/modulos.ini" resolves to "/srv/other/modulos.ini", which
            // does not start with "/srv/app/", so the result is false.
            string vfull = Path.GetFullPath(caminho);
            return vfull.StartsWith(vbase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
