/*
 * Renders the current user's settings page and handles two settings actions: resetting
 * failed-login counters and saving the profile. The GET action reads display options from
 * config.ini and works out module, password and login from the query string, then the posted form,
 * then ContextManager. It then checks licensing and the session, and fills the ViewBag from
 * modulos.ini. The POST actions read the login from Session and answer with JSON objects whose
 * success flag, plus an optional translated motivo, tells the page the outcome.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using System.Net.Mail;
using System.IO;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using RestSharp;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web;
using System.Data.SQLite;
using System.Data.OleDb;
using Task = System.Threading.Tasks.Task;

namespace TelleNo.Architecture.Web.Controllers
{
    public class ConfiguracoesUsuarioController : BaseController
    {
        [HttpGet("ConfiguracoesUsuario")]
        public IActionResult ConfiguracoesUsuario()
        {
            string modulo = string.Empty;
            string connectionString = "";
            string login;
            string senha = "";
            ViewBag.senhaForteDesabilitada = SenhaForteDesabilitada();
            string retorno = string.Empty;
            // A stored value such as "75" becomes an opacity of 0.75; text that is not an integer
            // makes int.Parse throw a FormatException.
            retorno = cread(mpathr() + "//config.ini", "loadingtransp", "", 0).Trim();
            if (retorno != "")
                ViewBag.transp = int.Parse(retorno) / 100.0;
            retorno = cread(mpathr() + "//config.ini", "biweb", "BI Web", 0).Trim();
            ViewBag.LabelmText = retorno;
            retorno = cread(mpathr() + "//config.ini", "tema", "", 0).Trim();
            if (retorno != "") ViewBag.tema = retorno;
            retorno = cread(mpathr() + "//config.ini", "cardcolor", "", 0).Trim();
            if (retorno != "")
            {
                // ConvertFromString accepts names or hex codes, so "#FF8000" gives r=255, g=128,
                // bx=0; the blue channel goes into ViewBag.bx.
                ColorConverter cvt = new ColorConverter();
                object clr = cvt.ConvertFromString(retorno);
                if (clr != null)
                {
                    Color cor = (Color)clr;
                    ViewBag.r = cor.R;
                    ViewBag.g = cor.G;
                    ViewBag.bx = cor.B;
                }
            }


            ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;
            // The value read from config.ini is a connection-string prefix, and the database file
            // path is appended to it on the next line.
            connectionString = cread(mpathr() + "//config.ini", "conexao32e", "conexao64e", 0);

            connectionString = connectionString + mpathr() + "//estatistica.mdb";

            string baseUrl = $"{Request.Scheme}://{Request.Host}";
            // Adding 1 to IndexOf turns the not-found result of -1 into 0, so the licensing links
            // are set only when the base URL contains this text.
            if ((baseUrl.IndexOf("62102") + 1) > 0)
            {
                ViewBag.licenc1Href = "licenciamento";
                ViewBag.licenc2Href = "licenciamento";
                ViewBag.A2Href = "Historico";
            }

            modulo = Request.Query["modulo"].ToString();
            senha = Request.Query["senha"].ToString();
            login = Request.Query["login"].ToString();

            // Form values only fill gaps left by the query string, so a query parameter always
            // wins; modulo tries "modulo" and then "hmodulo".
            if (Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
            {
                if (modulo == "")
                {
                    modulo = Request.Form["modulo"].ToString();
                }
                if (modulo.Trim() == "")
                {
                    modulo = Request.Form["hmodulo"].ToString();
                }
                if (senha.Trim() == "")
                {
                    senha = Request.Form["senha"].ToString();
                }
                if (senha.Trim() == "")
                {
                    // The password falls back to ContextManager only inside this form branch,
                    // while module and login also fall back when no form was posted.
                    senha = ContextManager.GetValue("senha") ?? string.Empty;
                }
                if (login.Trim() == "")
                {
                    login = Request.Form["login"].ToString();
                }
            }

            if (modulo == "")
            {
                modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            }

            if (login.Trim() == "")
            {
                login = ContextManager.GetValue("login") ?? string.Empty;
            }

            // With no login from the query, the form or the context, the user is sent to the
            // logout action before any license or session check runs.
            if (string.IsNullOrEmpty(login))
                return RedirectToAction("Modulos_sair");


            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.");
                return View();
            }

            ViewBag.Login = login;
            // The single & evaluates all three lookups, and the settings and companies menus are
            // hidden unless the context login is adm or master or multi is "true".
            if (ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master" & ContextManager.GetValue("multi") != "true")
            {
                ViewBag.mconfiguracoesVisible = false;
                ViewBag.mempresasVisible = false;
            }

            // The stored logo path is rewritten from "./" to "~/" form before the existence check,
            // and the default 45x45 image is used when the file is missing.
            string fullDir = readu("logo", login).Replace("./", "~/");
            if (ArquivoDoSiteExiste(fullDir) == true)
            {
                ViewBag.imgUsuarioImageUrl = fullDir;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }

            string tempDiretorio = mpath("");
            string logged = decifrar(readu("amigavel", login), false, false, "");
            ViewBag.Lblusuariotooltip = logged;
            if (logged.Length > 15)
                logged = logged.Substring(0, 15) + "...";

            if ((Strings.Trim(Convert.ToString(ViewBag.lblusuarioText)) == ""))
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            // Session "adm" must be "sim", otherwise the request is treated as a session lost to
            // another user's login and redirected to logout.
            if (Session("adm") != "sim")
            {
                ViewBag.MensagemNotificacao = BaseController.msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                return RedirectToAction("modulos_sair");
            }

            
            // Email and friendly name are stored encrypted in modulos.ini under keys prefixed by
            // the login, so both pass through decifrar before display.
            ViewBag.email = decifrar(read(mpathr() + "/modulos.ini", login + "_email"), false, false, "");

            ViewBag.nomeamigavel = decifrar(read(mpathr() + "/modulos.ini", login + "_amigavel"), false, false, "");
            string usuario = Session("login");
            ViewBag.lblLogin = usuario;

            // If the user has no friendly name, the page shows the bare session login instead.
            ViewBag.lblNomeVisivel = readu("amigavel", usuario);
            if (ViewBag.lblNomeVisivel == "")
                ViewBag.lblNomeVisivel = usuario;
            //OBTENDO DADOS DO LICENCIAMENTO
            string licenciamento = info();
            ViewBag.lblLicenciadoPara = licenciado();

            ViewBag.lblpath = System.IO.Directory.GetCurrentDirectory();
            return View();
        }

        [HttpPost]
        public  ActionResult btnlimpar()
        {
            string login = Session("login");
            if (!string.IsNullOrEmpty(Strings.Trim(login)))
            {
                string hoje = DateTime.Now.ToString("yyyyMMdd");
                string pegalogin = pegalogincli();
                // For adm, master or the login returned by pegalogincli, all three of those
                // counter files are cleared at once, not just the caller's own.
                if (Session("login") == "adm" | Session("login") == "master" | Session("login") == pegalogin)
                {
                    cwrite(System.IO.Directory.GetCurrentDirectory() + "/incorretos/adm.ini", hoje + "_incorretos", Cifra("0", ""), "");
                    cwrite(System.IO.Directory.GetCurrentDirectory() + "/incorretos/master.ini", hoje + "_incorretos", Cifra("0", ""), "");
                    cwrite(System.IO.Directory.GetCurrentDirectory() + "/incorretos/" + pegalogin + ".ini", hoje + "_incorretos", Cifra("0", ""), "");
                }
                else
                {
                    string caminhoini;

                    caminhoini = System.IO.Directory.GetCurrentDirectory() + "/incorretos/" + login + ".ini";
                    // Ordinary users have the login added in front of the key, and only their own
                    // file under incorretos is written.
                    cwrite(caminhoini, login + "_" + hoje + "_incorretos", Cifra("0", ""), mpath(""));
                }
            }
            return Json(new
            {
                success = true
            });
        }

        [HttpPost]
        public async Task<ActionResult> salvar()
        {
            var login = Session("login");
            if (login != "adm" && login != "master")
            {
                return Json(new { success = false, motivo = traduz("Perfil disponivel somente para usuário ADM ou MASTER!") });
            }

            List<string> PathList = new List<string>();

            string email = (string)Request.Form["email"];
            string senha = (string)Request.Form["password"];
            string nomeamigavel = (string)Request.Form["nomeamigavel"];

            // A non-empty password equal to the decrypted current one is rejected, so submitting
            // the unchanged password ends the save before anything is written.
            if (senha == decifrar(readu("pass", login), false, false, "") && senha != "")
            {
                return Json(new { success = false, motivo = traduz("Senha deve ser alterada!") });
            }

            string setlogin;
            setlogin = ContextManager.GetValue("lempresa") ?? string.Empty;

            if (Request.Form.Files.Count > 0)
            {
                // Only the first uploaded file is used. Path.GetFileName strips any directory
                // part, and empty, "." or ".." names are refused before saving.
                IFormFile file = Request.Form.Files[0];

                string nomeArquivo = Path.GetFileName(file.FileName ?? string.Empty);
                if (string.IsNullOrWhiteSpace(nomeArquivo) || nomeArquivo == "." || nomeArquivo == "..")
                {
                    return Json(new { success = false, motivo = traduz("Erro ao subir imagem: nome de arquivo inválido") });
                }

                var caminhoRelativo = mpath("") + "/images/" + nomeArquivo;
                PathList.Add(caminhoRelativo);


                string retupload;
                // The upload helper returns an empty string on success; any other text is an error
                // message, and the logo key is then left unchanged.
                retupload = sobe(caminhoRelativo, file).Result;
                if (retupload != "")
                {
                    return Json(new { success = false, motivo = traduz("Erro ao subir imagem: " + retupload) });
                }
                write(mpathr() + "/modulos.ini", login + "_logo", caminhoRelativo, mpath(""));
            }

            // The friendly name is written on every save, even when it has not changed.
            write(mpathr()+"/modulos.ini", login + "_amigavel", nomeamigavel, mpath(""));

            // The email is re-encrypted and written only when it differs from the decrypted stored
            // value.
            if (email != decifrar(readu("email", login), false, false, ""))
            {
                write(mpath("") + "/modulos.ini", login + "_email", Cifra(email, ""), mpath(""));
            }

            // An empty password field means "keep the current one". A new value is encrypted into
            // passadm or passmaster according to the session login.
            if (senha != "" && senha != decifrar(readu("pass", login), false, false, ""))
            {
                if (login == "adm" || login == "master")
                {
                    if (login == "adm")
                    {
                        write(mpath("") + "/modulos.ini", "passadm", Cifra(senha, ""), mpath(""), "geral");
                    }
                    else
                    {
                        write(mpath("") + "/modulos.ini", "passmaster", Cifra(senha, ""), mpath(""), "geral");
                    }

                }
            }


            return Json(new { success = true });
        }
    }
}
