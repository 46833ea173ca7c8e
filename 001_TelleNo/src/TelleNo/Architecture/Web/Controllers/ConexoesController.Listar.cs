/*
 * Renders the list of connections for a chosen company. It reads styling from config.ini, resolves
 * module, password and login from the session, query string and form, and redirects to the logout
 * action when no login is found or the session "adm" value is not "sim". The company dropdown is
 * built from reademps, or limited to the session company for users who are not adm, master or
 * multi, and the selection prefers the last company stored per login in config.ini. Finally it
 * passes the company to ListagemConexoes and hides edit or delete actions according to the user's
 * leditaru and lexcluiru settings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class ConexoesController : BaseController
	{
		public IActionResult Listar(string lempresa)
		{
			string amodulo = string.Empty;
			string ImagemIconeAbas = "./SystemImages/favicon.ico";
			string aconexao = "";
			string alogin;
			string asenha = "";
			string empresasel;

			// A company passed in becomes the session company and is saved in config.ini under the
			// login plus "_ultempresa", e.g. login x is stored as x_ultempresa, so a later visit
			// can preselect it.
			if (!string.IsNullOrEmpty(lempresa)){
				ContextManager.SetValue("dtdados", null);
				ContextManager.SetValue("lempresa", lempresa);
				cwrite(mpathr() + "/config.ini", ContextManager.GetValue("login") + "_ultempresa", lempresa, "");
			}
			ContextManager.SetValue("errocon", "");
			ContextManager.SetValue("nn", "");
			ContextManager.SetValue("dsto", "");
			string forcar_empresa = cread(mpathr() + "//config.ini", ContextManager.GetValue("login") + "_ultempresa", "", 0);
			//'Pega as Empresas Manipuláveis
			List<SelectListItem> aItensList = new SelectList("").ToList();
			empresasel = cread(mpathr() + "//config.ini", "loadingtransp", "", 0).Trim();
			if (empresasel != ""){
				// Same percentage rule as the form page: "80" gives 0.8, and non-numeric text
				// makes int.Parse throw.
				ViewBag.transp = int.Parse(empresasel) / 100.0;
			}
			empresasel = cread(mpathr() + "//config.ini", "biweb", "BI Web", 0).Trim();
			ViewBag.LabelmText = empresasel;
			empresasel = cread(mpathr() + "//config.ini", "cardcolor", "", 0).Trim();
			if (empresasel != ""){
				System.Drawing.ColorConverter cc = new System.Drawing.ColorConverter();
				object cc_conv = cc.ConvertFromString(empresasel);
				// Only a non-null conversion is cast to Color; its R, G and B bytes become r, g
				// and bx for the view.
				if (cc_conv != null){
					System.Drawing.Color c = (System.Drawing.Color) cc_conv;
					ViewBag.r = c.R;
					ViewBag.g = c.G;
					ViewBag.bx = c.B;
				}
			}

			//'Visibilidade dos Elementos
			ViewBag.ccVisible = false;
			ViewBag.qtdusuariosVisible = false;
			ViewBag.mconfiguracoesVisible = true;
			ViewBag.mfavVisible = true;
			ViewBag.licencVisible = false;
			aconexao = cread(mpathr() + "//config.ini", "conexao32e", "conexao64e", 0);
			aconexao = aconexao + mpathr() + "//estatistica.mdb";
			// The licence and history links are set only when the scheme and host text contains
			// "62102".
			if (string.Format("{0}://{1}", Request.Scheme, Request.Host).IndexOf("62102") + 1 > 0){
				//'Interface BI
				ViewBag.licenc1Href = "licenciamento";
				ViewBag.licenc2Href = "licenciamento";
				ViewBag.A2Href = "Historico";
			}
			//------------------------------------------
			// modulo - login - senha vindo do desktop
			amodulo = Request.Query["modulo"].ToString();
			asenha = Request.Query["senha"].ToString();
			// Unlike module and password, which are query-first, the login prefers the session and
			// uses the query only when the session has none.
			alogin = ContextManager.GetValue("login") ?? string.Empty;
			if(alogin.Trim() == "") { alogin = Request.Query["login"].ToString(); }

			ViewBag.s = Request.Query["s"].ToString();
			if(Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
			{
				if(amodulo == "") { amodulo = Request.Form["modulo"].ToString(); }
				if(amodulo.Trim() == "") { amodulo = Request.Form["hmodulo"].ToString(); }
				if(asenha.Trim() == "") { asenha = Request.Form["senha"].ToString(); }
				if(asenha.Trim() == "") { asenha = ContextManager.GetValue("senha") ?? string.Empty; }
				if(alogin.Trim() == "") { alogin = Request.Form["login"].ToString(); }
			}

			// A blank company argument is taken from the session; any other value is written back
			// to it.
			if(lempresa is null || lempresa.Trim() == "") { lempresa = ContextManager.GetValue("lempresa") ?? string.Empty; }
			else { ContextManager.SetValue("lempresa", lempresa);}

			if(amodulo == "") { amodulo = ContextManager.GetValue("modulo") ?? string.Empty; }
			if(alogin.Trim() == "") { alogin = ContextManager.GetValue("login") ?? string.Empty; }

			if(string.IsNullOrEmpty(alogin)){
				return RedirectToAction("modulos_sair", "modulos_sair");
			}

			if(validacao() == "-2"){
				respwrite("Licenciamento inválido.", false);
				return View();
			}

			//'Verificações gerais
			ImagemIconeAbas = cread(mpathr() + "\\config.ini", "icon_abas", "./SystemImages/favicon.ico", 0).Trim();

			// Users who are not adm or master and lack the multi flag lose the settings and
			// companies menus.
			if (ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master" & ContextManager.GetValue("multi") != "true") {
				//'somente adm pode acesar a parte de empresas automatico
				ViewBag.mconfiguracoesVisible = false;
				ViewBag.mempresasVisible = false;
			}

			aItensList.Insert(0, new SelectListItem { Value = "Selecione uma empresa", Text = "Selecione uma empresa" });

			//'IMAGEM DE USUARIO
			string limgusr = readu("logo", alogin).Replace("./", "~/");
			if (ArquivoDoSiteExiste(limgusr))
			{
				ViewBag.imgUsuarioImageUrl = limgusr;
				ViewBag.imgUsuarioWidth = 45;
				ViewBag.imgUsuarioHeight = 45;
			}
			else
			{
				//'se não possui o arquivo ele joga um padrão
				ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
				ViewBag.imgUsuarioWidth = 45;
				ViewBag.imgUsuarioHeight = 45;
			}

			string aDiretorioTrab = mpath("");
			string aNomeUsuario = decifrar(readu("amigavel", alogin), false, false, "");
			ViewBag.Lblusuariotooltip = aNomeUsuario;

			//'Ajusta nome pra caber no buraco
			if (aNomeUsuario.Length > 15) {
				aNomeUsuario = aNomeUsuario.Substring(0, (15)) + "...";
			}
			//'Quem é o usuario?
			if (! string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText))) {
				ViewBag.lblusuarioText = ContextManager.GetValue("login");
			}

			//'Verifica se foi detectado algum login' e se não é o ADM pra detingar contas cadastradas para sair com conta incorreta
			if(Session("adm") != "sim") {
				ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
				return RedirectToAction("modulos_sair", "modulos_sair");
			}

			//'Elimina as empresas
			string aempresas = reademps();
			// Users with a session company but without the "empresas" flag and without adm, master
			// or multi rights see only that company, which is also forced as the selection below.
			if (ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master"){
				aempresas = ContextManager.GetValue("lempresa") ?? string.Empty;
				forcar_empresa = aempresas;
			}

			//'Monta o dropdownlist das empresas
			string[] aempresalit = aempresas.Split(",");
			Array.Sort(aempresalit);
			for(int i = 0; i < aempresalit.Length; i++){
				if (aempresalit[i].Trim() != ""){
					aItensList.Insert(aItensList.Count(), new SelectListItem { Value = aempresalit[i].Trim(), Text = aempresalit[i].Trim() });
				}
			}
			ViewBag.ddlNomeEmpresa = new SelectList(aItensList, "Value", "Text");

			//'Valida se a empresa está na licença
			if (lempresa != "" && ContextManager.GetValue("empresas") != "sim"){
				if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master"){
					ViewBag.ddlNomeEmpresaEnabled = false;
				}
			} else if (aItensList.Count > 0 && forcar_empresa == "" && lempresa != "Selecione uma empresa")
			{
				//'Joga e seleciona a primeira de forma Default quando for apenas 1 empresa na licença
				var selectList = ViewBag.ddlNomeEmpresa as SelectList;
				SelectListItem OSelect = selectList?.FirstOrDefault();
				if (OSelect != null){ OSelect.Selected = true; }
				ViewBag.ddlNomeEmpresa = selectList;
				ContextManager.SetValue("lempresa", lempresa);
			}

			//'Empresa pré Selecionada no Login
			if (forcar_empresa != ""){
				// A company passed in the request wins over the stored one: with stored alfa and
				// argument beta, the session already holds beta, so forcar_empresa becomes beta.
				if (lempresa != forcar_empresa && lempresa != ""){
					forcar_empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
				}
				lempresa = forcar_empresa;
				//'Select Item no Desktop com valor igual ao da empresa
				var selectList = ViewBag.ddlNomeEmpresa as SelectList;
				try
				{
					SelectListItem OSelect = selectList?.Where(x => x.Value == lempresa).FirstOrDefault();
					if (OSelect != null) { OSelect.Selected = true; }
				}
				catch{
				}
				// The list is rebuilt with lempresa as the selected value, and the session is set
				// to the chosen company.
				ViewBag.ddlNomeEmpresa = new SelectList(aItensList, "Value", "Text", lempresa);
				ContextManager.SetValue("lempresa", forcar_empresa);
				forcar_empresa = "";
			} else if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa") {
				var selectList = ViewBag.ddlNomeEmpresa as SelectList;
				SelectListItem OSelect = selectList?.Where(x => x.Value == lempresa).FirstOrDefault();
				if (OSelect != null) { OSelect.Selected = true; }
				ViewBag.ddlNomeEmpresa = selectList;
			}

			//'Valida acesso a Home para definitivamente sair!
			if (lempresa == ""){
				lempresa = "Selecione uma empresa";
				ContextManager.SetValue("lempresa", lempresa);
			}

			ViewBag.TableData = ListagemConexoes(lempresa);
			ViewBag.editaru = "";
			ViewBag.excluiru = "";
			ViewBag.btnExcluircliVisible = true;
			ViewBag.btnExcluiradmVisible = true;
			// Settings are decrypted before comparing; "true" in leditaru marks editing off with
			// "nao", and "true" in lexcluiru does the same for deleting and also hides both delete
			// buttons.
			if (decifrar(Strings.Trim(readu("leditaru", alogin)), false, false, "") == "true"){
				ViewBag.editaru = "nao";
			}
			if (decifrar(Strings.Trim(readu("lexcluiru", alogin)), false, false, "") == "true"){
				ViewBag.excluiru = "nao";
				ViewBag.btnExcluircliVisible = false;
				ViewBag.btnExcluiradmVisible = false;
			}
			return View();
		}
	}
}
