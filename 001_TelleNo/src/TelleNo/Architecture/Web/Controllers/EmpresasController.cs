/*
 * Listar prepares the company list page. It first passes a series of ALTER TABLE statements to
 * rodascalar to add columns to the aplicativos and empresas tables. It then loads display settings
 * from config.ini into ViewBag and resolves modulo, senha and login from the query string, then
 * the form, then ContextManager. It stops early when there is no login, when validacao returns
 * "-2", or when the "adm" session value is not "sim". Otherwise it sets up the user's avatar and
 * name, stores any company passed in as the current one, and fills ViewBag.TableData from
 * ListaEmpresa.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

using System.Drawing;

using Microsoft.VisualBasic;


using System.Transactions;
using System.Runtime.InteropServices;
using Newtonsoft.Json;


namespace TelleNo.Architecture.Web.Controllers
{
   public partial class EmpresasController: BaseController
   {
      /// <summary>
      /// Inside Listar this field is hidden by the parameter of the same name, so Listar reads and
      /// changes only the parameter.
      /// </summary>
      public string lempresa;
      public IActionResult Listar(string lempresa)
      {
         string modulo = "";
         string login;
         string senha;
         string qsql;
         string scalar;
         string nome;
         string foto2;
         string pathnome;
         // All the column additions share one try with an empty catch. If any call throws, the
         // statements after it are skipped and the exception is discarded, so the page still
         // renders.
         try
         {
            qsql = "ALTER TABLE aplicativos ADD COLUMN fechado TEXT";
            scalar = rodascalar(qsql, fconexaoap(),"sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN gptkey TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN antkey TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN geminikey TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN gptplus TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN chatgpt TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN exigirdias TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN whatsappInstanciaKey TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN lstgrupoe TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN tipoIntegracaoWhatsApp TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN zapiUrl TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN zapiClientToken TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN zapiInstanceId TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN zapiInstanceToken TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN tokenfree TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN metaPhoneNumberId TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN metaAccessToken TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN metaWebhookVerifyToken TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN metaApiVersion TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN metaAppSecret TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN metaTemplateAlerta TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN metaTemplateIdioma TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN metaWabaId TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
            qsql = "ALTER TABLE empresas ADD COLUMN deepkey TEXT";
            scalar = rodascalar(qsql, fconexaoemp(), "sqlite");
         }
         catch { }
         qsql = "";

         // This is taken before the context fallback below fills lempresa. Only a company given in
         // the call is saved as the current one at the end, not one already held in context.
         string empresaSelecionada = lempresa;

         // loadingtransp is read as a whole number and divided as a fraction, so 50 gives 0.5
         // and 150 gives 1.5; a non-numeric value throws here because it is outside the try.
         scalar = cread(mpathr() + "//config.ini", "loadingtransp", "").Trim();
         if (scalar != "") ViewBag.transp = int.Parse(scalar) / 100.0;

         // When the key is absent, the page label defaults to "BI Web".
         scalar = cread(mpathr() + "//config.ini", "biweb", "BI Web").Trim();
         ViewBag.LabelmText = scalar;

         // The colour text is converted with ColorConverter, and its red, green and blue parts go
         // into ViewBag.r, ViewBag.g and ViewBag.bx. This is outside the try, so a failure here is
         // not caught.
         scalar = cread(mpathr() + "//config.ini", "cardcolor", "").Trim();
         if (scalar != "")
         {
            var bc = new ColorConverter();
            object corLida = bc.ConvertFromString(scalar);
            if (corLida != null)
            {
               Color cor = (Color)corLida;
               ViewBag.r = cor.R;
               ViewBag.g = cor.G;
               ViewBag.bx = cor.B;
            }
         }

         ViewBag.ccVisible = false;

         // The query string wins. Form fields only fill values that are still empty, and only when
         // the request carries form data.
         modulo = Request.Query["modulo"].ToString();
         senha = Request.Query["senha"].ToString();
         login = Request.Query["login"].ToString();

         if ((Request.HasFormContentType) && (Request.Form != null) && (Request.Form.Count() > 0))
         {
            if (modulo == "") modulo = Request.Form["modulo"].ToString();
            // If "modulo" is missing or blank in the form, the hidden field "hmodulo" is used
            // instead.
            if (modulo.Trim() == "") modulo = Request.Form["hmodulo"].ToString();
            if (senha.Trim() == "") senha = Request.Form["senha"].ToString();
            // This context fallback for senha runs only inside the form branch, so a request
            // without form data never takes senha from context.
            if (senha.Trim() == "") senha = ContextManager.GetValue("senha") ?? String.Empty;
            if (login.Trim() == "") login = Request.Form["login"].ToString();
         }

         // Blank or null values finally fall back to those kept in ContextManager from earlier
         // requests.
         if ((lempresa == null) || (lempresa.Trim() == "")) lempresa = ContextManager.GetValue("lempresa") ?? String.Empty;
         if (modulo == "") modulo = ContextManager.GetValue("modulo") ?? String.Empty;

         if (login.Trim() == "") login = ContextManager.GetValue("login") ?? String.Empty;
         // With no login from any source, the user is sent to Modulos_sair.
         if (string.IsNullOrEmpty(login)) return RedirectToAction("Modulos_sair");
         // A "-2" from validacao shows the licensing message and returns the view before the list
         // is loaded.
         if (validacao() == "-2")
         {
            {
               respwrite("Licenciamento inválido.", false);
               return View();
            }
         }
         ViewBag.mconfiguracoesVisible = true;
         ViewBag.mempresasVisible = true;

         // A "./" prefix in the stored logo path is rewritten to "~/", which the existence check
         // looks up under the web root; when no file is found the default avatar is shown at the
         // same 45x45 size.
         pathnome = readu("logo", login).Replace("./", "~/");
         if (ArquivoDoSiteExiste(pathnome))
         {
            ViewBag.imgUsuarioImageUrl = pathnome;
            ViewBag.imgUsuarioWidth = 45;
            ViewBag.imgUsuarioHeight = 45;
         }
         else
         {
            ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
            ViewBag.imgUsuarioWidth = 45;
            ViewBag.imgUsuarioHeight = 45;
         }

         var foto = mpath("");
         // The friendly name is stored ciphered and is run through decifrar. The tooltip keeps the
         // full text.
         foto2 = decifrar(readu("amigavel", login), false, false, "");

         ViewBag.Lblusuariotooltip = foto2;

         if (foto2.Length > 15) foto2 = foto2.Substring(0, 15) + "...";
         // If the label is still empty, it shows the login held in context.
         if (String.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText)))
         {
            ViewBag.lblusuarioText = ContextManager.GetValue("login");
         }
         // Any session whose "adm" value is not "sim" gets an error notification and is redirected
         // out.
         if (Session("adm") != "sim")
         {
            ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
            return RedirectToAction("modulos_sair");
         }

         // Selecting a company clears the cached "dtdados" so data from the previous company is
         // not reused. The choice is also saved under the key "<login>_ultempresa".
         if (!String.IsNullOrEmpty(empresaSelecionada))
         {
            ContextManager.SetValue("dtdados", null);
            ContextManager.SetValue("lempresa", empresaSelecionada);
            if (empresaSelecionada.Trim() != "")
            {
               // Carriage returns and line feeds are stripped so the value stays on one line in
               // the ini file; "ACME\r\n" is written as "ACME".
               cwrite(mpathr() + "/config.ini", ContextManager.GetValue("login") + "_ultempresa", empresaSelecionada.Replace("\r", "").Replace("\n", ""));
            }
            else
            {
               // Reached only when the value is non-empty but all whitespace; it is written
               // unchanged.
               cwrite(mpathr() + "/config.ini", ContextManager.GetValue("login") + "_ultempresa", empresaSelecionada);
            }
         }

         // The company rows are loaded only after every check above has passed.
         ViewBag.TableData = ListaEmpresa();

         return View();
      }

   }
}
