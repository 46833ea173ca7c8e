/*
 * Prepares the login page for GET requests: it issues a fresh context id, moves pending "_novo"
 * database files into place, loads branding, license and company settings from ini files into
 * ViewBag and ContextManager, and can sign in straight away from query parameters or an app
 * request. The integer a records the stage reached, and the outer catch writes it to the log.
 * DentroDaPasta limits the company folder taken from the query string to paths under the
 * application folder.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers;

public partial class AccountController : BaseController
{
[HttpGet("Login")]
[HttpGet("Account/Login")]
public IActionResult Login(string msgRetorno)
{
	// Stage marker; if an exception occurs, its current value shows in the log how far setup got.
	int a = 0;
	try
	{
		msgRetorno = msgRetorno == null ? "" : msgRetorno;
		// A context id left from earlier is passed to ativos before a new one replaces it.
		if (!string.IsNullOrEmpty(this.ViewBag.ctx))
		{
			ativos(1, this.ViewBag.ctx);
		}
		// The "N" format gives 32 hex digits with no hyphens; the same id goes to ViewBag,
		// HttpContext.Items and the X-Ctx response header.
		string ctxId = System.Guid.NewGuid().ToString("N");
		this.ViewBag.ctx = ctxId;
		this.HttpContext.Items["ctx"] = ctxId;
		this.Response.Headers["X-Ctx"] = ctxId;
		ContextManager.SetValue("criadoem", DateTime.Now.ToString("o"));
		Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("pt-BR");
		Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
		a = 1;
		try
		{
			// Each main database that is missing is replaced by renaming its "_novo" copy. Only
			// BancoMyBI also deletes the "_novo" copy when the main file exists. The first failure
			// skips the remaining steps and shows a translated message.
			if (!System.IO.File.Exists(this.mpathr() + "/../BIWebIAdb/BancoMyBI.db"))
			{
				System.IO.File.Move(this.mpathr() + "/../BIWebIAdb/BancoMyBI_novo.db", this.mpathr() + "/../BIWebIAdb/BancoMyBI.db");
			}
			else
			{
				System.IO.File.Delete(this.mpathr() + "/../BIWebIAdb/BancoMyBI_novo.db");
			}
			if (!System.IO.File.Exists(this.mpathr() + "/..//BIWebIAdb/estatistica.db"))
			{
				System.IO.File.Move(this.mpathr() + "/..//BIWebIAdb/estatistica_novo.db", this.mpathr() + "/..//BIWebIAdb/estatistica.db");
			}
			if (!System.IO.File.Exists(this.mpathr() + "/..//BIWebIAdb/Favoritos.db"))
			{
				System.IO.File.Move(this.mpathr() + "/..//BIWebIAdb/Favoritos_novo.db", this.mpathr() + "/..//BIWebIAdb/Favoritos.db");
			}
			if (!System.IO.File.Exists(this.mpathr() + "/..//BIWebIAdb/whatsapp.db"))
			{
				System.IO.File.Move(this.mpathr() + "/..//BIWebIAdb/whatsapp_novo.db", this.mpathr() + "/..//BIWebIAdb/whatsapp.db");
			}
		}
		catch (Exception exception)
		{
			string lmsgboxText = "Erro ao preparar arquivos, verifique permissão da pasta! " + exception.Message;
			this.ViewBag.lmsgboxText = this.traduz(lmsgboxText);
		}
		a = 2;
		ContextManager.SetValue("pasta", "");
		// A logo path written as "./img.png" becomes "/img.png"; a blank setting falls back to the
		// favicon.
		string vlogoSrc = Strings.Trim(this.cread(this.mpathr() + "//config_imagens.ini", "logo", "", 0)).Replace("./", "/");
		if (!string.IsNullOrEmpty(vlogoSrc))
		{
			this.ViewBag.ilogoSrc = vlogoSrc;
		}
		else
		{
			this.ViewBag.ilogoSrc = "./SystemImages/favicon.ico";
		}
		string vlogov1 = Strings.Trim(this.cread(this.mpathr() + "//config.ini", "wlogo", "", 0));
		string vlogov2 = Strings.Trim(this.cread(this.mpathr() + "//config.ini", "hlogo", "", 0));
		// Only one dimension is set: a numeric width wins, then a numeric height, otherwise a
		// height of "75".
		if (Information.IsNumeric(vlogov1))
		{
			this.ViewBag.ilogoWidth = vlogov1;
		}
		else if (Information.IsNumeric(vlogov2))
		{
			this.ViewBag.ilogoHeight = vlogov2;
		}
		else
		{
			this.ViewBag.ilogoHeight = "75";
		}
		try
		{
			// Any exception from this comparison is ignored and the height stays as it is.
			if (this.ViewBag.ilogoHeight < 50)
			{
				this.ViewBag.ilogoHeight = 50;
			}
		}
		catch
		{
		}
		// When valida2(false) fails, the page is returned with only the settings loaded so far.
		if (!valida2(false))
		{
			return View();
		}
		// Setting esqueceu to exactly "true" hides the remember-me controls.
		if (this.cread(this.mpathr() + "//config.ini", "esqueceu", "", 0).Trim() == "true")
		{
			this.ViewBag.remembermeVisible = false;
			this.ViewBag.Label6Visible = false;
		}
		if (!System.IO.Directory.Exists(this.mpathr() + "//Log"))
		{
			this.CreateDirectory1(this.mpathr() + "//Log");
		}
		bcum = this.cread(this.mpathr() + "/config.ini", "bcumulativo", "False", 0);
		setainicio();
		a = 3;
		//ADICIONANDO CNPJ PARA EMPRESAS QUE POSSUEM MULTIPLOS LICENCIAMENTOS
		string gname = Dns.GetHostName().ToString();
		ContextManager.SetValue("gname", gname);
		// A license named after the host is tried first, then the shared license.dll.
		string licenca = this.mpathr() + "//license_" + gname + ".dll";
		if (!System.IO.File.Exists(licenca))
		{
			licenca = this.mpathr() + "//license.dll";
		}
		a = 4;
		if (System.IO.File.Exists(licenca))
		{
			string[] lines = System.IO.File.ReadAllLines(licenca, Encoding.UTF8);
			// The fifth line holds key=value; InStr is 1-based, so for "cnpj = 123" it returns 6,
			// Mid from 7 gives " 123", and trimming leaves "123". With no "=", v is 0 and the
			// whole line is used. The result is stored encrypted.
			if (lines.Length > 4)
			{
				ContextManager.SetValue("cnpj", lines[4]);
				int v = Strings.InStr(ContextManager.GetValue("cnpj"), "=", CompareMethod.Binary);
				ContextManager.SetValue("cnpj", this.Encrypt(Strings.Trim(Strings.Mid(ContextManager.GetValue("cnpj"), v + 1))));
				// A licensing file named after the encrypted value turns on multi-license mode and
				// sets laplicacao in config.ini.
				if (System.IO.File.Exists(this.mpathr() + "//licenciamento_" + ContextManager.GetValue("cnpj") + ".dll"))
				{
					this.cwrite(this.mpathr() + "//config.ini", "laplicacao", "true", this.mpath(""));
					ContextManager.SetValue("multi", "true");
				}
			}
		}
		a = 5;
		// A remembered user id fills the login box, clears the password and ticks remember-me.
		string loginValue = this.HttpContext?.Request.Cookies["CookieRememberUserId"];
		if (!string.IsNullOrEmpty(loginValue))
		{
			this.ViewBag.txtloginText = loginValue;
			this.ViewBag.txtsenhaText = "";
			this.ViewBag.txtsenhaValue = this.ViewBag.txtsenhaText;
			this.ViewBag.remembermeChecked = true;
		}
		ContextManager.SetValue("lempresa", null);
		ContextManager.SetValue("log", this.cread(this.mpathr() + "//config.ini", "mlog", "", 0).Trim());
		a = 6;
		try
		{
			a = 7;
			string title = Strings.Trim(this.cread(this.mpathr() + "//config.ini", "title", "Login", 0));
			// A title that is empty, or contains "Web5" after its first character, is shown as
			// BIWebIA.
			if (title.IndexOf("Web5") > 0 || title == "")
			{
				title = "BIWebIA";
			}
			this.ViewBag.vtitle = title;
			ContextManager.SetValue("title", title);
			string fonteGeral = Strings.Trim(this.cread(this.mpathr() + "//config.ini", "fonte-geral-sistema", "", 0));
			this.ViewBag.vFontePrincipal = fonteGeral;
			ContextManager.SetValue("fontePrincipal", fonteGeral);
			if (this.ViewBag.vFontePrincipal == string.Empty)
			{
				this.ViewBag.vFontePrincipal = "'Raleway', 'HelveticaNeue', 'Helvetica Neue', Helvetica, Arial, sans-serif;";
			}
			string slogan = Strings.Trim(this.read(this.mpathr() + "//modulos.ini", "slogan", "", (string)null, 0, null));
		}
		catch (Exception)
		{
		}
		this.url = this.Request.Query["url"].ToString();
		ContextManager.SetValue("ini", Strings.Trim(this.cread(this.mpathr() + "//config.ini", "ini", "", 0)));
		string lempresa = this.Request.Query["lempresa"].ToString();
		a = 8;
		// The company folder from the query is used only when its modulos.ini resolves inside the
		// application folder, so a value like "../x" is rejected.
		if (!string.IsNullOrEmpty(Strings.Trim(lempresa)) && DentroDaPasta(this.mpathr(), this.mpathr() + "//" + lempresa + "//modulos.ini"))
		{
			ContextManager.SetValue("lempresa", lempresa);
			string vlogobc = Strings.Trim(this.read(this.mpathr() + "//" + lempresa + "//modulos.ini", "image", "", (string)null, 0, null));
			if (!string.IsNullOrEmpty(Strings.Trim(vlogobc)))
			{
				this.ViewBag.ilogoSrc = vlogobc;
			}
			this.ViewBag.linkempresa = this.read(this.mpathr() + "//" + lempresa + "//modulos.ini", "linkempresa", "", (string)null, 0, null);
		}
		// A link in config.ini overrides the company link from modulos.ini.
		string slink = Strings.Trim(this.cread(this.mpathr() + "//config.ini", "link", "", 0));
		if (!string.IsNullOrEmpty(Strings.Trim(slink)))
		{
			this.ViewBag.linkempresa = slink;
		}
		this.ViewBag.login = this.Request.Query["login"];
		this.ViewBag.senha = this.Request.Query["senha"];
		this.ViewBag.homolog = "";
		this.ViewBag.homologst = "color:Red;font-family:arial;font-weight:bold;font-size:28px;display:none";
		// Paths containing BIWeb7h show the homologation banner.
		if (this.mpathr().IndexOf("BIWeb7h") >= 0)
		{
			this.ViewBag.homolog = "** AMBIENTE DE HOMOLOGAÇÃO **";
			this.ViewBag.homologst = "color:Red;font-family:arial;font-weight:bold;font-size:28px;display:block";
		}
		// A TempData message takes the place of the parameter, and all TempData is then cleared.
		if (this.TempData.Count > 0 && ((IDictionary<string, object>)this.TempData).ContainsKey("msgRetorno") && ((IDictionary<string, object>)this.TempData)["msgRetorno"].ToString() != "")
		{
			msgRetorno = this.TempData["msgRetorno"].ToString();
			this.TempData.Clear();
		}
		this.ViewBag.lmsgboxText = "";
		// Any message returns the page at once, so no automatic login follows it.
		if (!string.IsNullOrEmpty(msgRetorno))
		{
			this.ViewBag.lmsgboxText = msgRetorno;
			if (msgRetorno == "sim")
			{
				this.ViewBag.lmsgboxText = "Não pode haver uso em mais de uma aba no mesmo browser!";
			}
			return View();
		}
		a = 9;
		//******** TRATAMENTO DE LOGIN E SENHA NAS TELAS **********
		if (!string.IsNullOrEmpty(Strings.Trim(this.ViewBag.login)) & !string.IsNullOrEmpty(Strings.Trim(this.ViewBag.senha)) & this.ViewBag.ASPxButton1Text != this.traduz("Licenciar"))
		{
			this.ViewBag.txtloginText = this.ViewBag.login;
			this.ViewBag.txtsenhaText = this.ViewBag.senha;
			IActionResult vRet = valida();
			if (vRet != null)
			{
				return vRet;
			}
		}
		// App logins take their credentials from the username and password query parameters.
		if (this.EhLoginApp())
		{
			this.ViewBag.txtloginText = this.Request.Query["username"];
			this.ViewBag.login = this.ViewBag.txtloginText;
			this.ViewBag.txtsenhaText = this.Request.Query["password"];
			this.ViewBag.senha = this.ViewBag.txtsenhaText;
			IActionResult vRet = valida();
			if (vRet != null)
			{
				return vRet;
			}
		}
		a = 1;
		// A whats parameter sends the message parameter through SendAnyMessage.
		if (this.Request.Query["whats"].Count > 0)
		{
			this.SendAnyMessage(this.Request.Query["whats"], this.Request.Query["message"], this.ViewBag.login, empresa);
		}
	}
	catch (Exception ex3)
	{
		Exception ex = ex3;
		// The log gets the exception message with the stage in a, and the page is still returned.
		grava_log("Erro login", ex.Message, a.ToString(), 0);
	}
	return View();
}

/// <summary>
/// Both paths are made absolute before comparing, and an empty base means the current directory.
/// </summary>
private static bool DentroDaPasta(string pastaBase, string caminho)
{
	string baseCompleta = System.IO.Path.GetFullPath(string.IsNullOrEmpty(pastaBase) ? "." : pastaBase);
	// The trailing separator stops "/app" from matching "/app2/modulos.ini".
	if (!baseCompleta.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
	{
		baseCompleta += System.IO.Path.DirectorySeparatorChar;
	}
	string completo = System.IO.Path.GetFullPath(caminho);
	// Case is ignored, so "/APP/x" counts as inside "/app/".
	return completo.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
}
}
