/*
 * Builds the user-listing page for the chosen company. The company comes from the argument or the
 * session, module and password come from the query string, form and session, and the login comes
 * from the session only. A missing login, an expired token or an adm flag other than "sim" or
 * "usuario" redirects to modulos_sair, and a "-2" licence result renders the view with a message.
 * The company dropdown is filled from reademps and narrowed to the current company for restricted
 * users. The user table comes from ListaUser, and encrypted per-user flags switch editing and
 * deletion off.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using DevExpress.Xpo;
using DevExpress.Data.Filtering;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System;
using System.Drawing;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class UsuariosController : BaseController
    {
        public IActionResult Listar(string lempresa)
        {
            string ssql = "";
            string modulo = string.Empty;
            string login;
            string senha = "";
            criacampos();
            // An empty argument falls back to the session's company. A non-empty one clears the
            // cached "dtdados", becomes the session company and is saved in config.ini as this
            // login's last company.
            if (string.IsNullOrEmpty(lempresa))
            {
                lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            }
            if (!string.IsNullOrEmpty(lempresa)){
                ContextManager.SetValue("dtdados", null);
                ContextManager.SetValue("lempresa", lempresa);
                cwrite(mpathr() + "/config.ini", ContextManager.GetValue("login") + "_ultempresa",lempresa,"");
            }
            // The dropdown starts empty. The placeholder and the companies are added after the
            // session checks.
            List<SelectListItem> items1 = new SelectList("").ToList();
            ContextManager.SetValue("primav","");
            ContextManager.SetValue("tipomodulo", "");
            // The setting is a percentage turned into a fraction, so "75" gives 0.75. A value that
            // is not a number makes Int32.Parse throw.
            string tmpa = cread(mpathr() + "//config.ini" ,"loadingtransp","",0).Trim(); if (tmpa != ""){ ViewBag.transp = Int32.Parse(tmpa) / 100.0;}
            tmpa = cread(mpathr() + "//config.ini", "biweb", "BI Web", 0).Trim(); ViewBag.LabelmText = tmpa;
            // ColorConverter reads colour names or hex such as "#00FF80", which gives R 0, G 255
            // and B 128 in the view. Text it cannot read throws rather than returning null.
            tmpa = cread(mpathr() + "//config.ini", "cardcolor", "", 0).Trim();
            if (tmpa != ""){ 
            ColorConverter cnv = new ColorConverter();
              object conv = cnv.ConvertFromString(tmpa);
              if (conv != null){
                Color color = (Color)conv;
                ViewBag.r = color.R; ViewBag.g = color.G; ViewBag.bx = color.B;
              }
            }
             ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;
            // The connection text is the prefix read from config.ini with the path of
            // estatistica.mdb appended directly.
            ssql = cread(mpathr() + "//config.ini", "conexao32e", "conexao64e", 0);
            ssql += mpathr() + "//estatistica.mdb";
            // IndexOf gives -1 when the text is absent, so the "+ 1 > 0" test is true when "62102"
            // appears anywhere in the scheme and host.
            if (string.Format("{0}://{1}", Request.Scheme, Request.Host).IndexOf("62102") + 1 > 0){
              ViewBag.licenc1Href = "licenciamento"; ViewBag.licenc2Href = "licenciamento";
              ViewBag.A2Href = "Historico";
            }
            modulo = Request.Query["modulo"].ToString(); senha = Request.Query["senha"].ToString(); login = ContextManager.GetValue("login") ?? string.Empty;
            // Form values fill only what the query string left blank. The module tries "modulo"
            // and then "hmodulo", and the password falls back to the session inside this branch.
            if (Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
                {
                    if (modulo == "")
                        modulo = Request.Form["modulo"].ToString();
                    if (modulo.Trim() == "")
                        modulo = Request.Form["hmodulo"].ToString();
                    if (senha.Trim() == "")
                        senha = Request.Form["senha"].ToString();
                    if (senha.Trim() == "")
                        senha =ContextManager.GetValue("senha") ?? string.Empty;
                }
            if (lempresa == null || (lempresa.Trim() == "")){
                lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
              }
              else{
                 // A non-blank company is written back to the session, so later reads of
                 // "lempresa" see it.
                 ContextManager.SetValue("lempresa", lempresa);
              }
              if (modulo == "")
                modulo = ContextManager.GetValue("modulo") ?? string.Empty;
              if (login.Trim() == "")
                login=ContextManager.GetValue("login") ?? string.Empty;
              if (string.IsNullOrEmpty(login)) {
              return this.RedirectToAction("modulos_sair", "modulos_sair");
              }
              if (validacao() == "-2")
              {
                respwrite("Licenciamento inválido.", false);
                return View();
              }
              // Users who are not adm, master or multi lose the configuration, company and profile
              // menus. User editing is disabled unless adm is "usuario" or "sim", and gerVisible
              // is turned off unless criador or adm is "sim".
              if(Session("login")!= "adm" & Session("login") != "master" & Session("multi") != "true" ){
              ViewBag.mconfiguracoesVisible = false;
              ViewBag.mempresasVisible = false;
              ViewBag.mperfis = false;
                if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master" && Session("adm") != "usuario" && Session("adm") != "sim")
                {
                  ViewBag.usuarioEnabled = false;
                }
              if(Session("criador") != "sim" && Session("adm") != "sim" ){
                   ViewBag.gerVisible = false;
              }
              }
             // The token decrypts to a date, and the session ends once today is later than it.
             // Text that is not a date makes DateTime.Parse throw.
             if (Request.Query["token"].ToString()!= ""){
              String token = Request.Query["token"].ToString();
              String data = decifrar(token, false, false, "");
              if (DateTime.Today > DateTime.Parse(data))
              {
                return this.RedirectToAction("modulos_sair", "modulos_sair");
              }
             }
            // The placeholder sits at index 0, and the companies are appended after it.
            items1.Insert(0, new SelectListItem
                 {  Value = "Selecione uma empresa",Text = "Selecione uma empresa"});
            string usrImage = readu("logo", login).Replace("./", "~/"); 
            if (ArquivoDoSiteExiste(usrImage)){
              ViewBag.imgUsuarioImageUrl = usrImage;
              ViewBag.imgUsuarioWidth = 45;
              ViewBag.imgUsuarioHeight = 45;
            }
            else {
            ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
            ViewBag.imgUsuarioWidth = 45;
            ViewBag.imgUsuarioHeight = 45;
            }
            
            string mypath = mpath("");
            string amigavel = readu("amigavel",login);
            ViewBag.lblusuarioToolTip = amigavel;
            // The label keeps 15 characters plus "...", so a 20-character name shows only its
            // first 15. The tooltip keeps the full name.
            if (Strings.Len(amigavel) > 15){
              amigavel = Strings.Mid(amigavel, 1, 15) + "...";
            }
            ViewBag.lblusuarioText = amigavel;
            if (Strings.Trim(ViewBag.lblusuarioText) == "")
               ViewBag.lblusuarioText = ContextManager.GetValue("login");
                  if (ContextManager.GetValue("adm") != "sim" && ContextManager.GetValue("adm") != "usuario" )
                  {
                    ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                    return this.RedirectToAction("modulos_sair", "modulos_sair");
                  }
                  string[] empresas;
                   string lemrps = reademps();
            // Users without company rights, multi access, adm or master see only their current
            // company instead of the full reademps list.
            if(ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("login") != "master" ){
                  lemrps = ContextManager.GetValue("lempresa") ?? string.Empty;
                }
             empresas = lemrps.Split(",");
             // Sorting runs before trimming, so a leading space changes an entry's position. Blank
             // entries from ",," or a trailing comma are skipped.
             Array.Sort(empresas);
                for(int x=0; x < empresas.Length; x = x + 1) {
                    if (empresas[x].Trim() != "")
                     items1.Insert(items1.Count(),new SelectListItem {Value=empresas[x].Trim(),Text=empresas[x].Trim()});
                }
            // A restricted user with a company already set cannot switch to another one.
            if (lempresa != "" && ContextManager.GetValue("empresas") != "sim"){
              if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master")
              {
                    ViewBag.ddlNomeEmpresaEnabled = false;
              }
            }
            else if (items1.Count() > 0 && lempresa != "Selecione uma empresa" && lempresa == "")
            {
              // With no company chosen, the first real company after the placeholder is selected,
              // and lempresa and the session both receive it.
              var primeiraEmpresa= items1?.Where(x => x.Value != "Selecione uma empresa").FirstOrDefault();
               if (primeiraEmpresa != null) primeiraEmpresa.Selected = true;
               lempresa = primeiraEmpresa?.Value ?? "";
                 ContextManager.SetValue("lempresa", lempresa);
            }
            // The entry equal to the current company is marked as selected. The placeholder is
            // never marked.
            if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa"){
              var primeiraEmpresa= items1?.Where(x => x.Value == lempresa).FirstOrDefault();
               if (primeiraEmpresa != null) primeiraEmpresa.Selected = true;
            }
            // The user table is built for the resolved company and the session login.
            ViewBag.TableData = ListaUser(lempresa, login, false);
            ViewBag.editaru = "";
            ViewBag.excluiru = "";

            ViewBag.btnExcluircliVisible = true;
            ViewBag.btnExcluiradmVisible = true;

            // Both flags are stored encrypted per user. A decrypted "true" turns editing off, or
            // turns deletion off together with both delete buttons.
            if (decifrar(Strings.Trim(readu("leditaru",login)), false, false, "") == "true")
            {
              ViewBag.editaru = "nao";
            }
            if (decifrar(Strings.Trim(readu("lexcluiru",login)), false, false, "") == "true")
            {
              ViewBag.excluiru = "nao";
              ViewBag.btnExcluircliVisible = false;
              ViewBag.btnExcluiradmVisible = false;
            }
            
            ViewBag.ddlNomeEmpresa = 
           items1;
           return View();
        }
    }
}
