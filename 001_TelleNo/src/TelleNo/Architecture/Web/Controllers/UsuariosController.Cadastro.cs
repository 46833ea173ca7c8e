/*
 * Manages a company's users. salvar turns a "$$"-separated field string into an insert of the
 * usuarios row, or into an update when the insert hits a constraint failure, and rewrites the
 * user's project authorizations. Other actions clear passwords, logos, acceptance flags and
 * wrong-attempt files, disconnect or delete a user, save per-dashboard tab permissions or
 * profiles, and e-mail an access link. Apiusuario is a token-checked entry point that builds the
 * same "$$" string and routes to the listing, delete, tab-saving and save paths. Company, login
 * and user pass between methods through the ContextManager keys "lempresa", "login" and "usuario",
 * which must be set before salvar, salvarabas or fexcluir run.
 */
using DevExpress.DashboardWeb;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class UsuariosController : BaseController
    {
        /// <summary>
        /// Returns one entry per XML file in the DashboardWeb folder under path. The Id is the file
        /// name without ".xml", and the Name is the dashboard title, or the Id when the title is
        /// empty. A missing folder gives an empty list.
        /// </summary>
        private List<DashboardsOrder> ObtenhaDashboardIdsPorProjeto(string path, string modulo)
        {
            var nomeArquivos = new List<string>();
            var arquivosVisao = new List<DashboardsOrder>();

            if (Directory.Exists(path + "/DashboardWeb"))
            {
                var files = new DirectoryInfo(path + "/DashboardWeb").EnumerateFiles("*.xml");

                foreach (var file in files)
                {
                    // Cuts at the last ".xml", so "painel.v2.xml" gives the Id "painel.v2".
                    nomeArquivos.Add(file.Name.Substring(0, file.Name.LastIndexOf(".xml")));
                }
                foreach (var nomeArquivo in nomeArquivos)
                {
                    DashboardsOrder jArquivo = new DashboardsOrder();
                    jArquivo.Id = nomeArquivo;
                    jArquivo.Name = obtenhaTituloDashboard(nomeArquivo, path + "/DashboardWeb");
                    if (jArquivo.Name == "")
                        jArquivo.Name = nomeArquivo;
                    arquivosVisao.Add(jArquivo);
                }
                return arquivosVisao;

            }

            return arquivosVisao;
        }
        /// <summary>
        /// Reads the first Title element anywhere in the document and returns the text of its first
        /// attribute, whatever that attribute is called, so &lt;Title Text="Vendas" /&gt; gives
        /// "Vendas". A value of "false" counts as no title, and so does a file with no Title
        /// element; both yield an empty string.
        /// </summary>
        private string obtenhaTituloDashboard(string dash, string path)
        {
            string Titulo = "";
            XmlDocument doc = new XmlDocument();

            if (doc != null)
            {
                doc.Load(path + "/" + dash + ".xml");
                XmlNode root = doc.DocumentElement;
                if (root != null)
                {
                    XmlNodeList title = root.SelectNodes("//Title");
                    if (title != null && title.Count > 0)
                    {
                        XmlNode T = title[0];
                        if (T != null)
                        {
                            XmlAttributeCollection atributos = T.Attributes;
                            if (atributos != null)
                            {
                                Titulo = atributos[0].InnerText;

                                if (Titulo == "false")
                                    Titulo = "";
                            }
                        }
                    }
                }
            }

            return Titulo;
        }

        /// <summary>
        /// Token-checked user API. The token names a file whose lines supply the company and a
        /// ciphered login for the context. With a non-blank nome, permissoes "sim" returns the
        /// user's projects and excluir "sim" deletes the user. Otherwise tabs are saved when abas
        /// is given, then the user is saved through salvar, and salvar's message becomes the body.
        /// A blank token gets a 403.
        /// </summary>
        [HttpPost]
        public ActionResult Apiusuario([FromBody] ApiUsuario api)
        {
            // Before any ContextManager value is set, the accessor's HttpContext is replaced by a
            // new DefaultHttpContext that carries a fresh Guid under the "ctx" item.
            string ctx1 = Guid.NewGuid().ToString("N"); var c = ProgramGlobal.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
            c.HttpContext = new DefaultHttpContext { }; c.HttpContext.Items["ctx"] = ctx1;
            if (!string.IsNullOrEmpty(api.token))
            {
                // The token is used as a file name in the tv folder under mpathr().
                // CaminhoDentroDaPasta rejects any token that resolves outside that folder, and a
                // missing file gets the same 403 answer.
                var pastaTokens = mpathr() + "/tv";
                var pathServer = pastaTokens + "/" + api.token.ToString().Trim();
                if (!CaminhoDentroDaPasta(pastaTokens, pathServer) || !System.IO.File.Exists(pathServer))
                {
                    Response.ContentType = "application/json; charset=utf-8";
                    Response.StatusCode = 403;
                    Response.WriteAsync("Token inválido!");
                    Response.CompleteAsync();
                    return new EmptyResult();
                }
                // Line positions are fixed. The second line holds the company after an
                // 11-character prefix, the third holds the ciphered login after 8 characters, and
                // the fourth holds a ciphered value after 7. A non-empty file therefore needs at
                // least four lines.
                var linhas = System.IO.File.ReadAllLines(pathServer);
                if (linhas.Length > 0)
                {
                    var usuario = api.nome;
                    var ulogin = decifrar(linhas[2].Substring(8).Trim(), false, false, "");
                    ContextManager.SetValue("login", ulogin);

                    var empresa = linhas[1].Substring(11).Trim();
                    ContextManager.SetValue("lempresa", empresa);
                    var CKsenha = decifrar(linhas[3].Substring(7).Trim(), false, false, "");
                    if (!string.IsNullOrEmpty(Strings.Trim(usuario)))
                    {
                        var s1 = new SalvarInput();
                        // Fields go to the positions of salvar's campos list: nome, amigavel,
                        // empresa, senha and email at 0–4, adm at 5, grupousuario at 6,
                        // projetosautorizados at 10 (modulos_aut), whatsapp at 14, ustringweb at
                        // 15 and tconexao at 17. Each "$$" moves one position, so "$$$$$$$$"
                        // leaves three fields empty between two values.
                        s1.dados = Strings.Trim(api.nome) + "$$" + Strings.Trim(api.nomeamigavel) + "$$" + Strings.Trim(api.empresa)
                         + "$$" + Strings.Trim(api.senha) + "$$" + Strings.Trim(api.email);
                        s1.dados = s1.dados + "$$" + Strings.Trim(api.adm) + "$$" + Strings.Trim(api.grupousuario);
                        s1.dados = s1.dados + "$$$$$$$$" + Strings.Trim(api.projetosautorizados) + "$$$$$$$$" + Strings.Trim(api.whatsapp);
                        s1.dados = s1.dados + "$$" + Strings.Trim(api.ustringweb) + "$$$$" + Strings.Trim(api.tconexao);
                        // After tconexao at 17, the 27th separator reaches position 44, which is
                        // where multi goes. The 29 separators leave 47 parts, at least the 46 that
                        // salvar requires, and every later field is empty.
                        for (int i = 1; i <= 29; i++)
                        {
                            s1.dados = s1.dados + "$$";
                            if (i == 27)
                                s1.dados = s1.dados + Strings.Trim(api.multi);
                        }
                        // For the listing, delete and tab branches, the context company is
                        // api.empresa when it is given. It is reset to the token's company just
                        // before salvar.
                        if (api.empresa != null)
                            ContextManager.SetValue("lempresa", api.empresa.ToString());
                        if (Strings.Trim(api.permissoes) == "sim")
                        {
                            string permissoesoutrosusuarios = "";
                            // Lists the projects authorized for nome in the token's company as
                            // comma-joined text and returns it as the body without saving. When
                            // there are no rows, the body is empty.
                            DataTable w1 = ExecutaSQLDataTable("Select * from autorizados where usuario='" + EscaparSql(usuario) + "' and empresa='" + EscaparSql(empresa) + "'",
                                fconexaoup(), "sqlite");
                            if (w1 != null && w1.Rows.Count > 0)
                            {
                                for (int i3 = 0; i3 <= w1.Rows.Count - 1; i3++)
                                {
                                    if (permissoesoutrosusuarios != "")
                                    {
                                        permissoesoutrosusuarios += ",";
                                    }
                                    permissoesoutrosusuarios += snull(w1.Rows[i3]["projeto"], "");
                                }
                            }
                            Response.ContentType = "application/json; charset=utf-8";
                            Response.StatusCode = 200;
                            Response.WriteAsync(permissoesoutrosusuarios);
                            return new EmptyResult();
                        }
                        // Deletion goes through fexcluir with pasta5 "api", so on success the body
                        // is the plain "Usuário excluído!" text. The user is not saved afterwards.
                        if (Strings.Trim(api.excluir) == "sim")
                        {
                            NomeDashboardInput iDash = new NomeDashboardInput();
                            iDash.Nome = Strings.Trim(api.nome);
                            iDash.pasta5 = "api";
                            fexcluir(iDash);
                            return new EmptyResult();
                        }
                        // salvarabas reads the user and the company from context, so both are set
                        // from the request here. perfil stays unset, which makes salvarabas write
                        // per-user permissions.
                        if (!string.IsNullOrEmpty(api.abas))
                        {
                            var SalvarAbas = new SalvarabasInput();
                            ContextManager.SetValue("usuario", api.nome);
                            ContextManager.SetValue("lempresa", api.empresa);
                            SalvarAbas.modulo = api.modulo;
                            var abas = api.abas;
                            string dashboards = "";
                            string abast = "";

                            if (abas != "")
                            {
                                // The dashboard folder comes from the token's company, not from
                                // api.empresa.
                                var paths = mpathr() + "/" + empresa + "/intranet/" + api.modulo;
                                if (Directory.Exists(paths))
                                {
                                    var arquivos = ObtenhaDashboardIdsPorProjeto(paths, api.modulo);
                                    foreach (var arq in arquivos)
                                    {
                                        dashboards = dashboards + arq.Id + ",";
                                    }

                                    // Builds one marker per dashboard. With files a.xml and b.xml
                                    // and abas "b", dashboards is "a,b," and abast is ",true,,".
                                    // salvarabas reads that as a False and b True, and skips the
                                    // trailing empty Id.
                                    var abasSeparadas = abas.Split(',').Select(x => x.Trim()).ToArray();
                                    var dashboardsSeparados = dashboards.Split(",");
                                    for (int i = 0; i <= dashboardsSeparados.Length - 1; i++)
                                    {
                                        if (abasSeparadas.Contains(dashboardsSeparados[i]))
                                        {
                                            abast += "true,";
                                        }
                                        else
                                        {
                                            abast += ",";
                                        }
                                    }
                                    SalvarAbas.abas = dashboards;
                                    SalvarAbas.abast = abast;
                                    // Nothing is written when the module folder holds no
                                    // dashboards.
                                    if (dashboards != "")
                                        salvarabas(SalvarAbas);
                                }
                            }
                        }
                        // salvar rewrites authorizations under the "lempresa" company, so the
                        // token's company is restored before the call.
                        string msg = ""; ContextManager.SetValue("lempresa", empresa);
                        ResultadoOperacao siresult = salvar(s1);
                        msg = siresult.Message;
                        Response.ContentType = "application/json; charset=utf-8";
                        Response.StatusCode = 200;
                        Response.WriteAsync(msg);
                        Response.CompleteAsync();
                        return new EmptyResult();
                    }
                }
            }
            else
            {
                Response.ContentType = "application/json; charset=utf-8";
                Response.StatusCode = 403;
                Response.WriteAsync("Token inválido!");
                Response.CompleteAsync();
                return new EmptyResult();
            }
            // Reached when the token file is empty or nome is blank.
            return View();
        }

        /// <summary>
        /// Posts a fixed sample ApiUsuario to a local Apiusuario endpoint through PostUsuarioAsync.
        /// The outcome is written only to the console.
        /// </summary>
        [HttpPost]
        public async Task testeAPI()
        {
            ApiUsuario usuario = new ApiUsuario
            {
                token = "algum_token",                   
                email = "email@example.com",             
                whatsapp = "1234567890",                 
                alterarsenha = "true",                   
                nome = "NomeUsuario",                    
                senha = "Senha123",                      
                nomeamigavel = "Nome Amigável",          
                empresa = "Nome Empresa",                
                adm = "sim",                             
                projetosautorizados = "Projeto1, Projeto2", 
                grupousuario = "Grupo1",                 
                multi = "nao",                           
                permissoes = "perm1, perm2",             
                excluir = "",                            
                tela = "sim"                            
            };

            await PostUsuarioAsync("http://localhost:59856/Usuarios/ApiUsuario", usuario);
        }
        /// <summary>
        /// Serializes with System.Text.Json and prints whether the status code was a success. The
        /// response body is not read and nothing is returned.
        /// </summary>
        private async Task PostUsuarioAsync(string url, ApiUsuario usuario)
        {
            using (var client = new HttpClient())
            {
                string jsonContent = System.Text.Json.JsonSerializer.Serialize(usuario);
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(url, content);
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine("Usuário enviado e aceito pelo servidor.");
                }
                else
                {
                    Console.WriteLine($"Falha ao enviar usuário. Status code: {response.StatusCode}");
                }

            }
        }

        /// <summary>
        /// Without perfil, writes one key per dashboard, "&lt;dash&gt;_&lt;usuario&gt;_permissao",
        /// into config_dashboard.ini under the module's section. The value is True where the
        /// parallel abast entry is "true" and False otherwise. With perfil, the company's profile
        /// rows that hold dashboards are replaced by one row for the module that lists abas. abast
        /// must have at least as many comma-separated entries as abas.
        /// </summary>
        [HttpPost]
        public ActionResult salvarabas([FromBody] SalvarabasInput salvarabas)
        {
            string abas = salvarabas.abas ?? string.Empty;
            string abast = salvarabas.abast ?? string.Empty;
            string usuario = ContextManager.GetValue("usuario") ?? string.Empty;
            string modulo = salvarabas.modulo;

            // Fails when modulo is empty, or when there is neither a context user nor a profile.
            if (modulo == "" || (usuario == "" && salvarabas.perfil == ""))
            {
                return Json(new { result = false, Message = "Erro ao salvar!" });
            }

            var abasSplit = abas.Split(",");
            var abast1 = abast.Split(",");

            var empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            if (salvarabas.perfil == "" || salvarabas.perfil == null)
            {

                for (int i = 0; i <= abasSplit.Length - 1; i++)
                {
                    // Empty Ids, such as the one after a trailing comma, are skipped.
                    if (abasSplit[i] != "")
                    {
                        if (abast1[i] == "true" && abasSplit.Contains(abasSplit[i]))
                        {
                            wwrite(mpath("") + "/config_dashboard.ini", modulo, abasSplit[i] + "_" + usuario + "_permissao", "True", mpath(""));
                        }
                        else
                        {
                            wwrite(mpath("") + "/config_dashboard.ini", modulo, abasSplit[i] + "_" + usuario + "_permissao", "False", mpath(""));
                        }
                    }
                }
            }
            else
            {
                var cLogin = ContextManager.GetValue("login") ?? string.Empty;
                // The delete matches company and profile across all modules and removes only rows
                // whose dashboards column is non-empty. Its result is not checked; only a failed
                // insert is reported.
                string sqlApagaPerfil = "Delete from perfil where empresa='" + EscaparSql(empresa) + "' and perfil='" +
                        EscaparSql(salvarabas.perfil) + "' and (dashboards<>'')";
                string resultado22 = rodascalar(sqlApagaPerfil, fconexaop(), "sqlite");

                string resultado2 = rodascalar("Insert into perfil (empresa,  perfil, modulo, dashboards) values ('" + EscaparSql(empresa) + "','" +
                   EscaparSql(salvarabas.perfil) + "','" + EscaparSql(modulo) + "','" + EscaparSql(salvarabas.abas) +
                    "')", fconexaop(), "sqlite");


                if (resultado2 != "")
                {
                    return Json(new { result = false, Message = resultado2 });
                }
            }
            return Ok(new { result = true });
        }

        [HttpPost]
        public ActionResult removelogotipoempresa([FromBody] Iuser iuser)
        {
            String usuario = iuser.usuario;

            string empresa = iuser.empresa ?? string.Empty;
            // The update matches by user name alone. An empty string from rodascalar means
            // success, and any other text is returned as the error.
            String sqlstring = "Update usuarios set logo ='' where usuario='" + EscaparSql(usuario) + "'";

            string resultado = rodascalar(sqlstring, fconexaou(), "sqlite");
            if (resultado == "")
            {
                return Json(new { ok = true });
            }
            else
            {
                return Json(new { ok = false, message = resultado });
            }
        }

        [HttpPost]
        public ActionResult limpasenha([FromBody] string usuario, string empresa)
        {
            // usuario is bound from a JSON string body and empresa from outside the body. Only the
            // user name takes part in the update, which empties the stored usenhastring.
            string empresa1 = empresa ?? string.Empty;
            String sqlstring = "Update usuarios set usenhastring ='' where usuario='" + EscaparSql(usuario) + "'";

            string resultado = rodascalar(sqlstring, fconexaou(), "sqlite");
            if (resultado == "")
            {
                return Json(new { ok = true });
            }
            else
            {
                return Json(new { ok = false, message = resultado });
            }
        }

        [HttpPost]
        public ActionResult limparaceite([FromBody] Iuser iuser)
        {
            // Clears the "<usuario>_primacesso" entry in the root config.ini by writing an empty
            // value.
            cwrite(mpathr() + "/config.ini", iuser.usuario + "_primacesso", "", mpathr());
            return Json(new { ok = true });
        }

        [HttpPost]
        public ActionResult limparsenha([FromBody] Iuser iuser)
        {
            // Clears usenhastring as limpasenha does, with the user name taken from an Iuser body.
            String sqlstring = "Update usuarios set usenhastring ='' where usuario='" + EscaparSql(iuser.usuario) + "'";

            string resultado = rodascalar(sqlstring, fconexaou(), "sqlite");
            if (resultado == "")
            {
                return Json(new { ok = true });
            }
            else
            {
                return Json(new { ok = false, message = resultado });
            }
        }

        [HttpPost]
        public ActionResult derrubar([FromBody] Iuser iuser)
        {
            // derrubaoutros runs only for a non-empty user name. Any exception is returned as its
            // full text with ok false.
            try
            {
                string usuario = iuser.usuario;
                if (!string.IsNullOrEmpty(usuario))
                {
                    derrubaoutros(usuario);
                    return Json(new { ok = true });
                }
                else
                    return Json(new { ok = false, message = "Usuário não encontrado!" });
            }
            catch (Exception e)
            {
                return Json(new { ok = false, message = e.ToString() });
            }

        }

        /// <summary>
        /// Deletes a user of the current company with its project authorizations and profile rows.
        /// A login whose lexcluiru option is on may not delete users. From the API (pasta5 "api")
        /// the answer is the plain text the API's other branches write.
        /// </summary>
        [NonAction]
        public ActionResult fexcluir([FromBody] NomeDashboardInput fexcluir)
        {
            // The name is trimmed. Company and acting login come from context, so the delete acts
            // on whatever company the caller set.
            string usuario = Strings.Trim(fexcluir?.Nome ?? "");
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            string login = ContextManager.GetValue("login") ?? "";
            if (usuario == "")
                return Json(new { Sucess = false, Message = traduz("Usuário requerido!") });
            // The login's lexcluiru value is read with readu and deciphered. Only the exact text
            // "true" blocks the delete.
            if (decifrar(Strings.Trim(readu("lexcluiru", login)), false, false, "") == "true")
                return Json(new { Sucess = false, Message = traduz("Sem permissão para excluir usuários!") });

            // Authorizations and profile rows are removed only after the user row delete succeeds,
            // and their own results are not checked.
            string ret = rodascalar("Delete from usuarios where usuario='" + EscaparSql(usuario) + "' and empresa='" + EscaparSql(empresa) + "'", fconexaou(), "sqlite");
            if (ret != "")
                return Json(new { Sucess = false, Message = ret });
            rodascalar("Delete from autorizados where usuario='" + EscaparSql(usuario) + "' and empresa='" + EscaparSql(empresa) + "'", fconexaoup(), "sqlite");
            rodascalar("Delete from perfil where usuario='" + EscaparSql(usuario) + "' and empresa='" + EscaparSql(empresa) + "'", fconexaop(), "sqlite");
            grava_log_operacoes("Usuario excluido: ", "", empresa, "excluir", usuario);

            if (fexcluir.pasta5 == "api")
            {
                Response.ContentType = "application/json; charset=utf-8";
                Response.StatusCode = 200;
                Response.WriteAsync("Usuário excluído!");
                return new EmptyResult();
            }
            return Json(new { Sucess = true, Message = traduz("Usuário excluído!") });
        }

        [HttpPost]
        public ActionResult limparincorretos([FromBody] Iuser iuser)
        {
            try
            {
                string usuario = iuser.usuario;
                if (string.IsNullOrEmpty(usuario))
                {
                    // With no user given, every *.ini name in the incorretos folder under mpathr()
                    // is collected, so ana.ini and bia.ini give "ana;bia;". A caller may also pass
                    // several names separated by ";".
                    var files = new DirectoryInfo(mpathr() + "/incorretos").EnumerateFiles("*.ini");

                    foreach (var file in files)
                    {
                        string arquivo = (file.Name).Replace(".ini", "");
                        usuario = usuario + arquivo + ";";
                    }

                }
                var hoje = DateTime.Now.ToString("yyyyMMdd");
                var usuariosArray = usuario.Split(";");
                for (int i = 0; i <= (usuariosArray.Length - 1); i++)
                {
                    usuario = usuariosArray[i];
                    if (!string.IsNullOrEmpty(usuario))
                    {
                        // Each name maps to <name>.ini in the incorretos folder under the
                        // process's current directory, and names that resolve outside it are
                        // skipped. Today's key, in the form yyyyMMdd_incorretos, is set to 0, and
                        // then the file is deleted when present.
                        var pastaIncorretos = Directory.GetCurrentDirectory() + "/incorretos";
                        var path = pastaIncorretos + "/" + usuario + ".ini";
                        if (CaminhoDentroDaPasta(pastaIncorretos, path))
                        {
                            cwrite(path, hoje + "_incorretos", "0", "");
                            if (System.IO.File.Exists(path))
                            {

                                System.IO.File.Delete(path);
                            }
                        }
                    }
                }
                return Json(new { ok = true });
            }
            catch (Exception e)
            {
                return Json(new { ok = false, message = e.ToString() });
            }

        }

        /// <summary>
        /// Sends the user an HTML access e-mail with a link to Modulos_Senha that carries the
        /// ciphered login. dados uses salvar's "$$" positions for the fields read here: user 0,
        /// friendly name 1, destination e-mail 4, emailcc 11, emailcco 12, assunto 13 and thtml 21.
        /// SMTP login, password and server are read from config.ini and deciphered. If any of them,
        /// the port or the subject is blank, an error is returned before sending.
        /// </summary>
        [HttpPost]
        public ActionResult enviaracesso([FromBody] Idados dados)
        {
            string campos = "usuario,amigavel,empresa,pass,email,adm,grupousuario,language,ustring,texcecao,modulos_aut,emailcc,emailcco,assunto,whatsapp,";
            campos = campos + "ustringWeb,usenhastring,tconexao,expirar,llimu,llimpro,thtml,arquivoex,planilhaex,depara,idmobile";
            campos = campos + "labas,lpaineis,lfdados,aprojetos,apaineis,lprojetos,lcriaru,leditaru,lexcluiru,mudanca,exportar,alterarsenha,ulog,inativo,multi,modolayout";
            string[] a = dados.dados.Split("$$");
            var destino = a[4];
            if (destino == "")
            {
                return Json(new { result = false, message = "Email requerido!" });
            }
            string login = decifrar(Microsoft.VisualBasic.Strings.Trim(cread(mpathr() + "//config.ini", "elogin", "", 0)), false, false, "");
            string senha = decifrar(Microsoft.VisualBasic.Strings.Trim(cread(mpathr() + "//config.ini", "esenha", "", 0)), false, false, "");
            string lusuario = a[0];
            string lsenha = "";
            // The user's stored pass is deciphered so the #senha# placeholder can be filled; an
            // unknown user leaves it empty.
            string SQLx = "Select * from usuarios where usuario='" + EscaparSql(lusuario) + "'";
            DataTable ds = ExecutaSQLDataTable(SQLx, fconexaou(), "sqlite");
            if ((ds != null))
            {
                if (ds.Rows.Count > 0)
                    lsenha = decifrar(ds != null ? ds.Rows.Count > 0 ? snull(ds.Rows[0]["pass"], "") : "" : "", false, false, "");
            }
            string servidor = decifrar(cread(mpathr() + "/config.ini", "eservidor", "", 0), false, false, "");
            // The 587 default applies only when cread returns null; an empty port fails the check
            // below.
            var porta = cread(mpathr() + "/config.ini", "eporta", "", 0) ?? "587";
            var assunto = cread(mpathr() + "/config.ini", "eassunto", "", 0);

            if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(login)) | string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(senha)) | string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(servidor)) | string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(porta)) | string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(assunto)))
            {
                return Json(new { result = false, message = "Configurações de email incompletas!" });
            }
            string site = "Modulos_Senha?login=" + Cifra(lusuario, "") + "&id=prim";
            // Both settings are process-wide. The added callback accepts a server certificate only
            // when there are no SSL policy errors.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
            string cliente = a[1];
            if (string.IsNullOrEmpty(cliente))
                cliente = lusuario;
            // cliente carries a trailing ",<BR>", which also appears wherever #login_amigavel# is
            // replaced.
            cliente += ",<BR>";
            string header = "<div align=center style='Font-Bold:True; Font-family:calibri; color: green; Font-Size:20px'>";
            string header2 = header + "<a href=" + site + ">" + cliente + " Foi solicitado que sua senha seja cadastrada para acesso ao sistema de BI, clique neste link.</a></div>";
            string origem = login;
            string passe = destino;
            string campanhaDeTags = campos;
            int where = Array.IndexOf(campanhaDeTags.Split(','), "assunto");
            // A non-empty assunto field at position 13 replaces the configured subject.
            if (!string.IsNullOrEmpty(a[13]))
                assunto = a[where];
            string subject = assunto;
            where = Array.IndexOf(campanhaDeTags.Split(','), "thtml");
            string html1 = a[where];
            // A non-empty thtml field replaces the whole default body, including the link. The
            // placeholders are then filled in whichever body is used.
            if (html1 != "")
                header2 = html1;
            header2 = header2.Replace("#login#", lusuario);
            header2 = header2.Replace("#login_amigavel#", cliente);
            header2 = header2.Replace("#senha#", lsenha);
            MailMessage mail = new MailMessage(origem, passe, subject, header2);
            mail.IsBodyHtml = true;
            mail.Priority = MailPriority.Normal;
            where = Array.IndexOf(campanhaDeTags.Split(','), "emailcco");
            var cco = a[where];
            where = Array.IndexOf(campanhaDeTags.Split(','), "emailcc");
            var copia = a[where];
            // emailcc is added as a second To recipient, and emailcco as Bcc.
            if (!string.IsNullOrEmpty(copia))
            {
                mail.To.Add(copia);
            }
            if (!string.IsNullOrEmpty(cco))
            {
                mail.Bcc.Add(cco);
            }
            try
            {
                var smtpClient = new SmtpClient(servidor);
                System.Net.NetworkCredential credentials = new System.Net.NetworkCredential(login, senha);
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Port = int.Parse(porta);
                smtpClient.Credentials = credentials;
                // SSL is enabled only when the "ssl" key in config.ini reads exactly "true". Any
                // send failure returns its message with result false.
                if (Microsoft.VisualBasic.Strings.Trim(cread(mpathr() + "/config.ini", "ssl", "", 0)) == "true")
                {
                    smtpClient.EnableSsl = true;
                }
                smtpClient.Send(mail);
            }
            catch (Exception e)
            {
                return Json(new { result = false, message = "Erro ao enviar email! " + e.Message });
            }

            return Json(new { result = true, message = traduz("Enviado com sucesso!") });
        }

        /// <summary>
        /// Every validation runs before any write and can return early: field count, password
        /// strength, blank password for a new user, reserved names, allowed characters, and "#" in
        /// the password. Authorizations are then rewritten, and they stay even if the insert or
        /// update fails afterwards. A constraint failure on insert switches to an update.
        /// </summary>
        [HttpPost]
        public ResultadoOperacao salvar([FromBody] SalvarInput Salvar)
        {
            string campos = "usuario,amigavel,empresa,pass,email,adm,grupousuario,language,ustring,texcecao,modulos_aut,emailcc,emailcco,assunto,whatsapp,";
            campos = campos + "ustringWeb,usenhastring,tconexao,expirar,llimu,llimpro,thtml,arquivoex,planilhaex,depara,gptkey,antkey,geminikey,idmobile,deepkey,";
            campos = campos + "labas,lpaineis,lfdados,aprojetos,apaineis,lprojetos,lcriaru,leditaru,lexcluiru,mudanca,exportar,alterarsenha,ulog,inativo,multi,modolayout";
            string[] campanhaDeTags = campos.Split(",");

            string[] conteudoTags = Salvar.dados.Split("$$");

            // Parts map by position to the 46 names in campos. Extra parts are ignored, and fewer
            // are rejected.
            if (conteudoTags.Length < campanhaDeTags.Length)
            {
                return new ResultadoOperacao
                {
                    Status = false,
                    Message = "Dados do cadastro incompletos. Recarregue a página e tente novamente."
                };
            }

            // A user found by ObterUsuarioExterno for this name and company never has a password
            // stored: it is blanked here and written as empty on update.
            bool usuarioExterno = ObterUsuarioExterno(conteudoTags[0], conteudoTags[2]) != null;
            if (usuarioExterno)
                conteudoTags[3] = string.Empty;

            string valores1 = "";
            string senhaInformada = conteudoTags[3];
            bool senhaForteDesabilitada = SenhaForteDesabilitada();
            if (!usuarioExterno && !string.IsNullOrEmpty(senhaInformada))
            {
                // Unless strong passwords are disabled, a password needs 8 or more characters,
                // with an upper-case letter, a lower-case letter, a digit and a character that is
                // none of these nor whitespace. "Senha123" fails for lack of a symbol, and
                // "Senha@123" passes.
                if (!senhaForteDesabilitada &&
                    (senhaInformada.Length < 8 ||
                    !Regex.IsMatch(senhaInformada, "[A-Z]") ||
                    !Regex.IsMatch(senhaInformada, "[a-z]") ||
                    !Regex.IsMatch(senhaInformada, "[0-9]") ||
                    !Regex.IsMatch(senhaInformada, @"[^a-zA-Z0-9\s]")))
                {
                    return new ResultadoOperacao
                    {
                        Status = false,
                        Message = "A senha deve ter ao menos 8 caracteres, letra maiúscula, letra minúscula, número e caractere especial."
                    };
                }
            }
            else if (!usuarioExterno)
            {
                // A blank password is allowed only when a row for that name and company already
                // exists. Updates thus keep the stored password, while new users must supply one.
                DataTable usuarioExistente = ExecutaSQLDataTable("SELECT usuario FROM usuarios WHERE usuario='" + conteudoTags[0].Replace("'", "''") +
                    "' AND empresa='" + conteudoTags[2].Replace("'", "''") + "' LIMIT 1", fconexaou(), "sqlite");
                if (usuarioExistente == null || usuarioExistente.Rows.Count == 0)
                {
                    return new ResultadoOperacao
                    {
                        Status = false,
                        Message = "Informe uma senha para o novo usuário."
                    };
                }
            }

            int whatsappIndex = Array.IndexOf(campanhaDeTags, "whatsapp");
            if (whatsappIndex >= 0 && whatsappIndex < conteudoTags.Length)
            {
                // whatsapp keeps digits only, so "(11) 9 8765-4321" becomes "11987654321".
                conteudoTags[whatsappIndex] = Regex.Replace(conteudoTags[whatsappIndex] ?? string.Empty, "[^0-9]", string.Empty);
            }

            int senhaStringIndex = Array.IndexOf(campanhaDeTags, "usenhastring");
            if (senhaStringIndex >= 0 && senhaStringIndex < conteudoTags.Length && !string.IsNullOrEmpty(conteudoTags[senhaStringIndex]))
            {
                // usenhastring is stored ciphered when given, and an empty value stays empty.
                conteudoTags[senhaStringIndex] = Cifra(conteudoTags[senhaStringIndex], "");
            }

            if (conteudoTags[5] == "on")
            {
                // An HTML checkbox posts "on", which is stored as "true".
                conteudoTags[5] = "true";
            }

            for (int i = 0; i <= campanhaDeTags.Length - 1; i++)
            {
                string valorRetorno = "";
                // The value list covers every field in campos order. thtml is always stored as
                // empty in the row, and pass is ciphered when present and not external.
                if (campanhaDeTags[i] != "thtml")
                {
                    valorRetorno = snull(conteudoTags[i], "");
                    if (campanhaDeTags[i] == "pass" && !usuarioExterno && valorRetorno != "")
                        valorRetorno = Cifra(valorRetorno, "");
                }
                else
                {
                    valorRetorno = "";
                }
                if (valores1 != "")
                {
                    valores1 += ",";
                }
                valores1 = valores1 + "'" + EscaparSql(valorRetorno) + "'";
            }


            var logincli = decifrar(pegalogincli(), false, false, "");
            // The names master and adm, and the deciphered client login, are refused. They are
            // compared in lower case after trimming.
            if (Strings.LCase(conteudoTags[0]).Trim() == "master" ||
                Strings.LCase(conteudoTags[0]).Trim() == "adm" ||
                Strings.LCase(conteudoTags[0]).Trim() == Strings.LCase(logincli
                ))
            {
                return new ResultadoOperacao
                {
                    Status = false,
                    Message = "Nome de usuário reservado, não pode ser utilizado!"
                };
            }

            // Only ASCII letters, digits, "@", "_" and "." are allowed, so "ana.silva@x" passes
            // while "joão" or "ana silva" fails.
            var regex = new Regex("[^a-zA-Z0-9@_.]");
            if (regex.IsMatch(conteudoTags[0]))
            {
                return new ResultadoOperacao
                {
                    Status = false,
                    Message = "Nome do usuário somente pode conter letras e numeros, sem acentos ou espaços!"
                };
            }

            // This runs after the strength check, so "Senha#12" meets those rules and is still
            // refused here.
            if (conteudoTags[3].IndexOf("#") >= 0)
            {
                return new ResultadoOperacao
                {
                    Status = false,
                    Message = traduz("Não é permitido # na senha!")
                };
            }

            var myarray = campos.Split(',');
            int where = Array.IndexOf(myarray, "modulos_aut");
            var projetos = conteudoTags[where];
            var empresaAtual = ContextManager.GetValue("lempresa");
            // The user's authorizations in the context company are deleted and reinserted, one row
            // per comma-separated entry of modulos_aut, without trimming. An empty list still
            // gives one row with an empty project, and insert results are not checked.
            string sqlApagaAutorizados = "Delete from autorizados where usuario='" + EscaparSql(conteudoTags[0]) + "' and empresa='" + EscaparSql(empresaAtual) + "'";
            string resultado22 = rodascalar(sqlApagaAutorizados, fconexaoup(), "sqlite");

            var autorizacoes = projetos.Split(",");
            for (int i = 0; i <= autorizacoes.Length - 1; i++)
            {
                string sq = "Insert into autorizados (usuario, projeto, empresa) values ('" + EscaparSql(conteudoTags[0]) + "','" + EscaparSql(autorizacoes[i]) + "','" + EscaparSql(empresaAtual) +
                   "')";
                string resul = rodascalar(sq, fconexaoup(), "sqlite");
                grava_log_operacoes("Usuario autorizado: ", "", empresa, "autorizado", conteudoTags[0] + "/" + autorizacoes[i]);
            }

            var cLogin = ContextManager.GetValue("login") ?? string.Empty;
            // ucriador records the acting login. Only the insert sets it; the update path leaves
            // it unchanged.
            string sql1 = "Insert into usuarios (" + campos + ",ucriador) values (" + valores1 + ",'" + EscaparSql(cLogin) + "')";


            string resultado2 = rodascalar(sql1, fconexaou(), "sqlite");
            string msg = "Usuário adicionado com sucesso!";
            if (resultado2 != "")
            {
                // A constraint failure, as when the user row already exists, switches to updating
                // that row. Any other error is returned as is.
                if (resultado2.IndexOf("constraint failed") == -1)
                {
                    return new ResultadoOperacao
                    {
                        Status = false,
                        Message = resultado2
                    };
                }
                else
                {
                    string valores = "";
                    // The update starts at index 1, so usuario is never changed, and it skips
                    // thtml. pass is left out when blank, which keeps the stored password, except
                    // for an external user, whose pass is written as empty.
                    for (int i = 1; i <= campanhaDeTags.Length - 1; i++)
                    {
                        if (campanhaDeTags[i] != "thtml")
                        {
                            if (campanhaDeTags[i] != "pass" | conteudoTags[i].Trim() != "" | usuarioExterno)
                            {
                                if (campanhaDeTags[i] != "thtml")
                                {
                                    string valorUsuario = conteudoTags[i];
                                    if (campanhaDeTags[i] == "pass")
                                    {
                                        valorUsuario = usuarioExterno ? string.Empty : Cifra(valorUsuario, "");
                                    }
                                    if (valores != "")
                                    {
                                        valores += ",";
                                    }
                                    valores = valores + campanhaDeTags[i] + "='" + EscaparSql(valorUsuario) + "'";
                                }
                            }
                        }
                    }
                    msg = "Usuario alterado com sucesso!";
                    // The update matches the company from dados position 2, while the
                    // authorizations above used the context company.
                    string SQLx = "Update usuarios set " + valores + " where usuario='" + EscaparSql(conteudoTags[0]) + "' and empresa='" + EscaparSql(conteudoTags[2]) + "'";
                    string resultado = rodascalar(SQLx, fconexaou(), "sqlite");

                    if (resultado != "")
                    {
                        return new ResultadoOperacao
                        {
                            Status = false,
                            Message = resultado
                        };
                    }
                    else
                    {
                        // A non-blank thtml is saved, trimmed, to intranet/<user>_thmtl.memo under
                        // mpath("") only after a successful update and only when that intranet
                        // folder exists. The insert path never writes this file.
                        var myarrayx = campos.Split(',');
                        int wherex = Array.IndexOf(myarrayx, "thtml");
                        string html1x = conteudoTags[wherex];
                        string thtmlFilex = mpath("") + "/intranet/" + conteudoTags[0] + "_thmtl.memo";
                        if (Directory.Exists(mpath("") + "/intranet") & !string.IsNullOrEmpty(Strings.Trim(html1x)))
                        {
                            StreamWriter strWritex = new StreamWriter(thtmlFilex, false);
                            strWritex.WriteLine(Strings.Trim(html1x));
                            strWritex.Close();
                        }
                    }
                }

            }
            var s = new ResultadoOperacao
            {
                Status = true,
                Message = traduz(msg)
            };

            return s;
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, so O'Brien becomes O''Brien;
        /// null gives an empty string.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return (valor ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Both paths are resolved to full paths, and the base gets exactly one trailing separator.
        /// With base "tv", a path under "tv2" does not match while "tv/abc" does. A path that
        /// GetFullPath cannot resolve counts as outside.
        /// </summary>
        private static bool CaminhoDentroDaPasta(string pasta, string caminho)
        {
            try
            {
                string baseCompleta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string caminhoCompleto = Path.GetFullPath(caminho);
                return caminhoCompleto.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
