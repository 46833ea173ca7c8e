/*
 * Serves a profile-registration screen for the company held in ContextManager under "lempresa".
 * The GET action lists the company's profiles. For the chosen profile it reads the linked modules
 * and users from the perfil table and marks them selected among all the company's modules and
 * users. The two POST actions take a JSON SalvarPInput and rewrite or remove that profile's perfil
 * rows through rodasqlparameters, which reports failure as a message string instead of throwing.
 * Each action reloads vempresa before use. The dashboard helpers read XML files from a
 * DashboardWeb folder and take each title from the first Title element's first attribute.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO;
using Microsoft.VisualBasic;
using System.Xml;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Data;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;
using System.Collections;
using System.Runtime.CompilerServices;

namespace TelleNo.Architecture.Web.Controllers
{
    public class CadastroPerfisController : BaseController
    {
        /// <summary>
        /// Company key for the current action. In CadastroPerfis it holds the value with single
        /// quotes doubled for concatenated SQL literals. The POST actions hold the raw value and
        /// bind it as a parameter.
        /// </summary>
        private string vempresa = "";

        /// <summary>
        /// perfil is the profile to show. When it is null or empty, the first profile found for the
        /// company is loaded instead.
        /// </summary>
        public IActionResult CadastroPerfis(string perfil)
        {
            string login = Request.Query["login"].ToString();
            string senha = Request.Query["pass"].ToString();

            // The password is looked up in this order: query "pass", then form field "senha", then
            // session "senha".
            if (string.IsNullOrEmpty(Strings.Trim(senha)))
            {
                // Request.Form throws when the body is not form content, so HasFormContentType is
                // checked first and "" is used otherwise.
                senha = Request.HasFormContentType ? Request.Form["senha"].ToString() : "";
            }

            if (string.IsNullOrEmpty(Strings.Trim(senha)))
            {
                senha = Session("senha");
            }

            // Doubling quotes lets the company value sit inside the '...' literals of the queries
            // below, for example O'Neil becomes O''Neil.
            vempresa = (ContextManager.GetValue("lempresa") ?? string.Empty).Replace("'", "''");
            // The context value fills modulo only when it is still empty. A login passed in the
            // query string takes precedence over the context login.
            if (modulo == "")
            {
                modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            }

            if (login.Trim() == "")
            {
                login = ContextManager.GetValue("login") ?? string.Empty;
            }

            // A "-2" from validacao stops the action after writing the licensing message. The view
            // is still returned, but with none of the lists below.
            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.", false);
                return View();
            }

            ViewBag.Div1Visible = true;

            // Both settings come from config.ini in the process working directory. "tema" is
            // passed to the view only when non-blank, while "biweb" falls back to "BI Web".
            string temaValue = Strings.Trim(cread(Directory.GetCurrentDirectory() + "/config.ini", "tema", "", 0));
            if (!string.IsNullOrEmpty(temaValue))
            {
                ViewBag.temaValue = temaValue;
            }
            temaValue = Strings.Trim(cread(Directory.GetCurrentDirectory() + "/config.ini", "biweb", "BI Web", 0));
            ViewBag.LabelmText = temaValue;

            // readu gives the user's logo path. "./" is turned into the app-relative "~/" before
            // the existence check, and the fixed default image is used when the file is absent.
            string imgUsuarioImageUrl = readu("logo", login).Replace("./", "~/");
            if (ArquivoDoSiteExiste(imgUsuarioImageUrl))
            {
                ViewBag.imgUsuarioImageUrl = imgUsuarioImageUrl;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }

            List<SelectListItem> lstProjetos = new List<SelectListItem>();
            List<SelectListItem> lstUsuarios = new List<SelectListItem>();

            ViewBag.cabaSrc = "/Usuarios/UsuarioAba";
            ContextManager.SetValue("dtdados", null);

            string lusuario = readu("amigavel", login);
            ViewBag.lblusuarioToolTip = lusuario;

            // Long friendly names are cut to the first 15 characters plus "...". A 20-character
            // name shows as 18 characters, while the tooltip keeps the full name.
            if (Strings.Len(lusuario) > 15)
            {
                lusuario = Strings.Mid(lusuario, 1, 15) + "...";
            }
            ViewBag.lblusuarioText = lusuario;

            // A blank friendly name falls back to the login stored in the context.
            if (Strings.Trim(ViewBag.lblusuarioText) == "")
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }

            ViewBag.Button2Enabled = true;

            string[] arrProjetosSelecionados = null;
            string[] arrUsuariosSelecionados = null;
            string lstrProjetos = "";
            string lstrUsuarios = "";

            List<SelectListItem> selectListItems = new List<SelectListItem>();

            // The perfil table holds one row per linked user or module. Grouping by perfil yields
            // one dropdown entry per profile name.
            DataTable dtperfis = ExecutaSQLDataTable("Select * from perfil where empresa='" + vempresa + "' group by perfil", fconexaop(), "sqlite");

            if (dtperfis != null && dtperfis.Rows.Count > 0)
            {
                for (int i = 0; i <= dtperfis.Rows.Count - 1; i++)
                {
                    string perf = snull(dtperfis.Rows[i]["perfil"], "");
                    selectListItems.Add(new SelectListItem
                    {
                        Text = Strings.Trim(perf),
                        Value = Strings.Trim(perf)
                    });
                }
            }

            // A requested profile that is not yet stored, such as a new name, is put first so the
            // dropdown can show it as selected.
            if (!string.IsNullOrEmpty(perfil) && !selectListItems.Any(x => x.Value == perfil))
            {
                selectListItems.Insert(0, new SelectListItem
                {
                    Text = perfil.Trim(),
                    Value = perfil.Trim()
                });
            }

            ViewBag.lstperfil = new SelectList(selectListItems, "Value", "Text", perfil);

            // With no profile requested, the first stored one is loaded. The SelectList above was
            // built with the null value, so it preselects nothing itself.
            if (string.IsNullOrEmpty(perfil) && selectListItems.Count > 0)
            {
                perfil = selectListItems[0].Value;
            }

            if (!string.IsNullOrEmpty(perfil))
            {
                string perfilSql = perfil.Replace("'", "''");
                // Only rows with an empty or null dashboards column count as module links here;
                // the empty-modulo rows written by btnSalvar are filtered out by modulo<>''.
                DataTable dtprojetos = ExecutaSQLDataTable("Select modulo from perfil where perfil='" + perfilSql + "' and empresa='" + vempresa + "' and modulo<>'' and (dashboards='' or dashboards is null) group by modulo", fconexaop(), "sqlite");
                if (dtprojetos != null && dtprojetos.Rows.Count > 0)
                {
                    for (int i = 0; i <= dtprojetos.Rows.Count - 1; i++)
                    {
                        if (lstrProjetos != "") lstrProjetos += ",";
                        lstrProjetos += snull(dtprojetos.Rows[i]["modulo"], "");
                    }
                }
                // Strings.Split of "" returns one empty element, so a profile with no modules
                // still yields a non-null array.
                arrProjetosSelecionados = Strings.Split(lstrProjetos, ",");

                // User links follow the same rule as modules: rows without dashboards and with a
                // non-empty usuario.
                DataTable dtusuarios = ExecutaSQLDataTable("Select usuario from perfil where perfil='" + perfilSql + "' and empresa='" + vempresa + "' and usuario<>'' and (dashboards='' or dashboards is null) group by usuario", fconexaop(), "sqlite");
                if (dtusuarios != null && dtusuarios.Rows.Count > 0)
                {
                    for (int i = 0; i <= dtusuarios.Rows.Count - 1; i++)
                    {
                        if (lstrUsuarios != "") lstrUsuarios += ",";
                        lstrUsuarios += snull(dtusuarios.Rows[i]["usuario"], "");
                    }
                }
                arrUsuariosSelecionados = Strings.Split(lstrUsuarios, ",");
            }

            if (!string.IsNullOrEmpty(Strings.Trim(lstrProjetos)))
            {
                arrProjetosSelecionados = Strings.Split(lstrProjetos, ",");
            }

            // Every module of the company comes from the aplicativos table on the fconexaoap
            // connection. Each module is marked selected when its untrimmed name exactly matches
            // one of the profile's modules.
            string sqlapTable = "Select modulo from aplicativos where empresa='" + vempresa + "'";
            DataTable dtsqlap = ExecutaSQLDataTable(sqlapTable, fconexaoap(), "sqlite");
            // Logs the SQL text under the key "sqlap".
            grava_log("sqlap", sqlapTable);
            if (dtsqlap != null && dtsqlap.Rows.Count > 0)
            {
                for (int bb = 0; bb <= dtsqlap.Rows.Count - 1; bb++)
                {
                    string modlist = snull(dtsqlap.Rows[bb]["modulo"], "");

                    bool isSelected = false;
                    if (arrProjetosSelecionados != null && arrProjetosSelecionados.Contains(modlist)) isSelected = true;

                    lstProjetos.Add(new SelectListItem
                    {
                        Text = Strings.Trim(modlist),
                        Value = Strings.Trim(modlist),
                        Selected = isSelected
                    });
                }
            }

            ViewBag.ddlProjetosAutorizados = lstProjetos;

            // Every user of the company is listed once, thanks to group by, and marked selected
            // when linked to the profile.
            DataTable dtusr = ExecutaSQLDataTable("Select usuario from usuarios where empresa='" + vempresa + "' group by usuario", fconexaou(), "sqlite");
            if (dtusr != null)
            {
                for (int eee = 0; eee <= dtusr.Rows.Count - 1; eee++)
                {
                    string userlist = snull(dtusr.Rows[eee]["usuario"], "");

                    bool isSelected = false;
                    if (arrUsuariosSelecionados != null && arrUsuariosSelecionados.Contains(userlist)) isSelected = true;

                    lstUsuarios.Add(new SelectListItem
                    {
                        Text = Strings.Trim(userlist),
                        Value = Strings.Trim(userlist),
                        Selected = isSelected
                    });
                }

                // The users list is set only when the query returned a table. Otherwise
                // ddlUsuariosAutorizados stays unset for the view.
                ViewBag.ddlUsuariosAutorizados = lstUsuarios;
            }

            return View();
        }

        /// <summary>
        /// Replaces a profile's links. It deletes the profile's non-dashboard rows, then inserts
        /// one row per user and one per module. Each statement runs on its own connection, and the
        /// action returns at the first failure with that statement's message, so earlier statements
        /// stay applied.
        /// </summary>
        [HttpPost]
        public IActionResult btnSalvar([FromBody] SalvarPInput Salvar)
        {
            string sql, result;

            vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // Rows with dashboards set belong to the profile too but are kept, so saving users and
            // modules leaves them in place.
            sql = $"Delete from perfil where empresa=@empresa and perfil=@perfil and (dashboards='' or dashboards is null)";
            var parameters = new Dictionary<string, object>
            {
                {"@empresa", vempresa },
                {"@perfil", Salvar.perfil }
            };
            result = rodasqlparameters(sql, fconexaop(), parameters);
            if (result != "")
            {
                return Json(new { Success = false, Message = result });
            }

            // "u1,u2" gives two inserts. An empty usuarios string splits into one "" element and
            // inserts a row with an empty usuario, which the GET queries skip.
            var usuariosarray = Strings.Split(Salvar.usuarios, ",");
            for (int i = 0; i <= usuariosarray.Length - 1; i++)
            {
                sql = $"Insert into perfil (empresa, usuario, perfil) values (@empresa, @usuario, @perfil)";
                parameters = new Dictionary<string, object>
                {
                    {"@empresa", vempresa },
                    {"@usuario", usuariosarray[i] },
                    {"@perfil", Salvar.perfil }
                };
                result = rodasqlparameters(sql, fconexaop(), parameters);

                if (result != "")
                {
                    return Json(new { Success = false, Message = result });
                }
            }
            // Module rows are written the same way, with the usuario column left unset.
            var projetosarray = Strings.Split(Salvar.projetos, ",");
            for (int i = 0; i <= projetosarray.Length - 1; i++)
            {
                sql = "Insert into perfil (empresa, modulo, perfil) values (@empresa, @modulo, @perfil)";
                parameters = new Dictionary<string, object>
                {
                    {"@empresa", vempresa },
                    {"@modulo", projetosarray[i]},
                    {"@perfil", Salvar.perfil }
                };
                result = rodasqlparameters(sql, fconexaop(), parameters);

                if (result != "")
                {
                    return Json(new { Success = false, Message = result });
                }
            }

            return Json(new { Success = true });
        }

        /// <summary>
        /// Removes every row of the profile for the company, including the rows with dashboards set
        /// that btnSalvar keeps.
        /// </summary>
        [HttpPost]
        public IActionResult btnExcluir([FromBody] SalvarPInput Salvar)
        {
            vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            string sql = "Delete from perfil where empresa=@empresa and perfil=@perfil";
            var parameters = new Dictionary<string, object>
            {
                {"@empresa", vempresa },
                {"@perfil", Salvar.perfil }

            };
            string result = rodasqlparameters(sql, fconexaop(), parameters);

            if (result != "")
            {
                return Json(new { Success = false, Message = result });
            }

            return Json(new { Success = true });
        }

        /// <summary>
        /// Runs one SQLite statement with named parameters; like rodascalar, "" means success and
        /// otherwise the error message is returned.
        /// </summary>
        private string rodasqlparameters(string sql, string conexao, Dictionary<string, object> parameters)
        {
            try
            {
                // A new connection is opened and disposed for each call, so the statements run by
                // a caller do not share a transaction.
                using var con = new Microsoft.Data.Sqlite.SqliteConnection(conexao);
                con.Open();
                using var cmd = new Microsoft.Data.Sqlite.SqliteCommand(sql, con);
                foreach (var p in parameters)
                {
                    // A null value is replaced by DBNull.Value so it is bound as SQL NULL.
                    cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                }
                cmd.ExecuteNonQuery();
                return "";
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to open the connection, becomes the returned
                // message. Callers treat a non-empty result as failure.
                return ex.Message;
            }
        }

        /// <summary>
        /// Builds one entry per *.xml file in path + "/DashboardWeb". The Id is the file name
        /// before ".xml", so "d1.xml" gives "d1", and the Name is read from that file's title. A
        /// missing folder gives an empty list.
        /// </summary>
        private List<DashboardsOrder> ObtenhaDashboardIdsPorProjeto(string path, string modulo)
        {
            List<string> lstDashboards = new List<string>();
            List<DashboardsOrder> ret = new List<DashboardsOrder>();

            if (Directory.Exists(path + "/DashboardWeb"))
            {
                var dirInfo = new DirectoryInfo(path + "/DashboardWeb");
                IEnumerable<FileInfo> fileList = dirInfo.EnumerateFiles("*.xml");
                foreach (var fileInfo in fileList)
                {
                    lstDashboards.Add(fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf(".xml")));
                }

                foreach (var iddash in lstDashboards)
                {
                    DashboardsOrder d = new DashboardsOrder
                    {
                        Id = iddash,
                        Name = obtenhaTituloDashboard(iddash, path + "/DashboardWeb")
                    };
                    ret.Add(d);
                }
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Loads path/dash.xml and returns the text of the first attribute of the first Title
        /// element anywhere in the document, or "" when there is no Title. Load errors are not
        /// caught here.
        /// </summary>
        private string obtenhaTituloDashboard(string dash, string path)
        {
            string ret = "";
            XmlDocument xdoc = new XmlDocument();
            if (xdoc != null)
            {
                xdoc.Load(path + "/" + dash + ".xml");
                XmlNode node = xdoc.DocumentElement;
                if (node != null)
                {
                    XmlNodeList xnodeList = node.SelectNodes("//Title");
                    if (xnodeList != null && xnodeList.Count > 0)
                    {
                        XmlNode xnode = xnodeList[0];
                        if (xnode != null)
                        {
                            XmlAttributeCollection xatt = xnode.Attributes;
                            if (xatt != null)
                            {
                                ret = xatt[0].InnerText;
                            }
                        }
                    }
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// Profile save/delete request of the CadastroPerfis screen: usuarios and projetos are the
    /// selected values joined by commas.
    /// </summary>
    public class SalvarPInput
    {
        /// <summary>
        /// Profile name, used as the delete key and repeated in every inserted row.
        /// </summary>
        public string perfil { get; set; }
        public string usuarios { get; set; }
        public string projetos { get; set; }
    }
}
