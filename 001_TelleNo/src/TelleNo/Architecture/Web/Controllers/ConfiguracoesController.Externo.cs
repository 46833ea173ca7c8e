/*
 * Configuration endpoints for uploads, tokens, logs, the SMTP test, external data sources and
 * script activation. Uploads are written under per-user folders below `mpathr()`. The SMTP test
 * sends a message from the account to itself and turns common authentication errors into guidance.
 * External-source settings are read per company and saved to the SQLite `config` table under keys
 * prefixed with the company name. Script activation is gated on config.ini: `Scriptstestar`
 * records the tested key, and `Scriptsativar` only succeeds when both the tested and the
 * transferred markers equal the key it receives.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using DevExpress.DashboardWeb;
using Microsoft.AspNetCore.Http.Features;
using TelleNo.Architecture;
using TelleNo.Architecture.Web;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Numerics;
using SixLabors.ImageSharp;
using System.Data.Common;
using Microsoft.AspNetCore.Mvc.Rendering;

using iText.Kernel.Pdf;
using iText.IO.Image;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Filter;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using DevExpress.Xpo.DB;

using System.Collections.Concurrent;
using RestSharp;
using System.Security.Cryptography;
using System.DirectoryServices;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class ConfiguracoesController : BaseController
	{

		/// <summary>
		/// Only the first posted file is used. It is always saved as termo-aceite.png in
		/// images/&lt;usuario&gt;, so each upload replaces the previous one; the relative path is
		/// returned as `url`.
		/// </summary>
		[HttpPost]
		public async Task<IActionResult> Uploadtermo()
		{
			try
			{
				var postedFile = Request.Form.Files.FirstOrDefault();

				if (postedFile != null)
				{
					var subdir = usuario;
					var diretorio = mpathr() + @"images/" + subdir;
					// `CreateDirectory` does nothing when the folder already exists, so repeated
					// uploads do not fail here.
					System.IO.Directory.CreateDirectory(diretorio);

					var imagefile = @"images/" + subdir + "/termo-aceite.png"; //Extension Name

					var filePath = mpathr() + imagefile;
					using (Stream stream = System.IO.File.Create(filePath))
					{
						await postedFile.CopyToAsync(stream);
					}

					return Json(new { success = true, message = "Arquivo recebido com Sucesso!", url = imagefile });
				}
				else
				{
					return Json(new { success = false, message = "Nenhum arquivo enviado", url = "" });
				}
			}
			catch (Exception e)
			{
				return Json(new { success = false, message = e.Message, url = "" });
			}
		}
		[HttpPost]
		public async Task<IActionResult> Uploadarq()
		{
			try
			{
				var postedFile = Request.Form.Files.FirstOrDefault();

				if (postedFile != null)
				{
					var subdir = usuario;
					var diretorio = mpathr() + @"imagens/" + subdir;
					System.IO.Directory.CreateDirectory(diretorio);

					// `GetFileName` drops any directory part sent by the client, so the file lands
					// directly in imagens/<usuario>. That folder differs from the images/ folder
					// used for the term file.
					var nomeArquivo = System.IO.Path.GetFileName(postedFile.FileName ?? string.Empty);
					// Trailing dots and spaces are trimmed before taking the extension, so
					// "page.html. " yields ".html" and is caught by the block list below.
					var extensao = System.IO.Path.GetExtension(nomeArquivo.TrimEnd('.', ' '));
					var extensoesBloqueadas = new[] { ".html", ".htm", ".xhtml", ".shtml", ".svg", ".svgz", ".xml", ".xsl", ".js", ".mjs", ".css", ".aspx", ".asp", ".ashx", ".asmx", ".axd", ".cshtml", ".vbhtml", ".config", ".php", ".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".hta", ".swf" };
					// The match ignores case, so ".HTML" is refused as well. Any extension not in
					// the list is accepted, and an existing file with the same name is
					// overwritten.
					if (extensoesBloqueadas.Contains(extensao, StringComparer.OrdinalIgnoreCase))
					{
						return Json(new { success = false, message = "Tipo de arquivo não permitido", url = "" });
					}
					var imagefile = @"imagens/" + subdir + "/" + nomeArquivo; //Extension Name

					var filePath = mpathr() + imagefile;
					using (Stream stream = System.IO.File.Create(filePath))
					{
						await postedFile.CopyToAsync(stream);
					}

					return Json(new { success = true, message = "Arquivo recebido com Sucesso!", url = imagefile });
				}
				else
				{
					return Json(new { success = false, message = "Nenhum arquivo enviado", url = "" });
				}
			}
			catch (Exception e)
			{
				return Json(new { success = false, message = e.Message, url = "" });
			}
		}

		[HttpPost]
		public async Task<ActionResult> gerartoken([FromBody] NomeDashboardInput Salvar)
		{
			var Store = Salvar.Nome ?? string.Empty;
			// The API base URL is stored encrypted in config.ini and is decrypted before use. The
			// request goes to {base}/api/geral/{Nome}/generate-token with a one-minute timeout.
			var urlbase = decifrar(cread(mpathr() + "/config.ini", "whatsappapiurl", "", 0), false, false, "").Trim();
			var http = new HttpClient();
			http.Timeout = TimeSpan.FromMinutes(1);
			var urlMetodo = $"{urlbase}/api/geral/{Store}/generate-token";
			try
			{
				using (var request = new HttpRequestMessage(HttpMethod.Post, urlMetodo))
				using (var response = await http.SendAsync(request))
				{
					var responseString = await response.Content.ReadAsStringAsync();

					if (!response.IsSuccessStatusCode)
					{
						return Json(new { success = false, message = "Erro ao gerar token", statusCode = (int)response.StatusCode, response = responseString });
					}

					// A success status is not enough: the body must be JSON with a `token`
					// property. A non-JSON body throws and is reported as "Erro inesperado".
					var json = Newtonsoft.Json.Linq.JObject.Parse(responseString);

					if (json["token"] == null)
					{
						return Json(new { success = false, message = "Token não retornado pela API", response = responseString });
					}

					var token = json["token"].ToString();

					return Json(new { success = true, token = token });
				}
			}
			catch (System.Net.Http.HttpRequestException e)
			{
				return Json(new { success = false, message = "Erro de comunicação com a API WhatsApp", response = e.Message });
			}
			catch (Exception e)
			{
				return Json(new { success = false, message = "Erro inesperado", response = e.Message });
			}
		}

		/// <summary>
		/// Empties the log files for "geral", for the name sent, and for "adm" and "master", each
		/// only when it exists. `GetFileName` keeps the sent name from pointing outside the log
		/// folder.
		/// </summary>
		[HttpPost]
		public ActionResult limparlog([FromBody] NomeDashboardInput Salvar)
		{
			var store = "geral";
			var extra = System.IO.Path.GetFileName(Salvar.Nome ?? string.Empty);


			if (System.IO.File.Exists(mpathr() + "/log/log_" + store + ".txt"))
			{
				var stream = new StreamWriter(mpathr() + "/log/log_" + store + ".txt", false);
				stream.Close();
			}
			if (System.IO.File.Exists(mpathr() + "/log/log_" + extra + ".txt"))
			{
				var stream = new StreamWriter(mpathr() + "/log/log_" + extra + ".txt", false);
				stream.Close();
			}

			store = "adm";
			if (System.IO.File.Exists(mpathr() + "/log/log_" + store + ".txt"))
			{
				var stream = new StreamWriter(mpathr() + "/log/log_" + store + ".txt", false);
				stream.Close();
			}

			store = "master";
			if (System.IO.File.Exists(mpathr() + "/log/log_" + store + ".txt"))
			{
				var stream = new StreamWriter(mpathr() + "/log/log_" + store + ".txt", false);
				stream.Close();
			}

			// The connection-error log and Error.log are deleted rather than emptied. If deletion
			// throws, for example while the file is in use, the file is truncated instead.
			string arquivoErro = mpathr() + "/log/log_conexao_erro.txt";
			try
			{
				if (System.IO.File.Exists(arquivoErro))
				{
					System.IO.File.Delete(arquivoErro);
				}
			}
			catch (Exception)
			{
				var stream = new StreamWriter(arquivoErro, false);
				stream.Close();
			}

			arquivoErro = mpathr() + "/log/Error.log";
			try
			{
				if (System.IO.File.Exists(arquivoErro))
				{
					System.IO.File.Delete(arquivoErro);
				}
			}
			catch (Exception)
			{
				var stream = new StreamWriter(arquivoErro, false);
				stream.Close();
			}

			return Json(new { success = true });
		}

		[HttpPost]
		public ActionResult Testar([FromBody] IConfig Salvar)
		{
			var chnome = "eservidor,elogin,eporta,esenha,eassunto";

			var chaves = chnome.Split(",");
			// The fields are joined by "||": index 0 is the server, 1 the user, 2 the port, 3 the
			// password and 5 the SSL flag.
			var dados = Salvar.dados.Split("||");

			try
			{
				var servidor = dados[0];
				var porta = dados[2];
				var usuario = dados[1];
				var senha = dados[3];

				var de = usuario;
				var para = usuario;
				var assunto = "Teste de email";
				var mensagem = "Email testado com sucesso!";

				// Only the first address of a ";"-separated list is kept as recipient, so
				// "a@x;b@x" sends to "a@x".
				var receiver = para.Split(';');

				if (receiver.Length > 0)
				{
					for (int a = 0, loopTo = receiver.Length - 1; a <= loopTo; a++)
					{
						if (a == 0)
							para = receiver[a];
					}
				}

				// TLS 1.2 is set process-wide on `ServicePointManager` before sending.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				// Create the objects we need to send our email
				MailMessage msg = new MailMessage(de, para, assunto, mensagem);
				msg.IsBodyHtml = true;
				msg.Priority = MailPriority.Normal;

				var serv = servidor;
				if (!string.IsNullOrEmpty(serv))
				{
					SmtpClient client = new SmtpClient(serv);
					NetworkCredential nt = new NetworkCredential(usuario, senha);
					client.UseDefaultCredentials = false;

					if (dados[5] == "true")
					{
						client.EnableSsl = true;
					}

					client.Port = Convert.ToInt32(porta);
					client.Credentials = nt;
					// Any server name containing gmail.com overrides the posted port and SSL
					// choice with 587 and SSL on.
					if (serv.Trim().ToLower().Contains("gmail.com"))
					{
						client.Port = 587;
						client.EnableSsl = true;
					}

					client.Send(msg);

					return Json(new { success = true });
				}
			}
			catch (Exception ex)
			{
				string erroMsg = ex.Message;
				// A missing server or user is handled so the messages below still build. The
				// account falls back to a placeholder in the guidance text.
				string provedor = dados.Length > 0 && !string.IsNullOrEmpty(dados[0]) ? dados[0].ToLower() : string.Empty;
				string remetente = dados.Length > 1 && !string.IsNullOrEmpty(dados[1]) ? dados[1].Trim() : "<e-mail de envio>";
				bool isGmail = provedor.Contains("gmail.com");
				// Microsoft 365 is detected either from the server name or from "OUTLOOK.COM" in
				// the error text. Authentication failures are detected by "5.7.0",
				// "Authentication" or "not authenticated".
				bool isM365 = provedor.Contains("office365.com") || provedor.Contains("outlook.com") || provedor.Contains("office.com")
					|| erroMsg.IndexOf("OUTLOOK.COM", StringComparison.OrdinalIgnoreCase) >= 0;
				bool isAuth = erroMsg.IndexOf("5.7.0", StringComparison.OrdinalIgnoreCase) >= 0
					|| erroMsg.IndexOf("Authentication", StringComparison.OrdinalIgnoreCase) >= 0
					|| erroMsg.IndexOf("not authenticated", StringComparison.OrdinalIgnoreCase) >= 0;

				// Only authentication errors are rewritten; any other exception message is
				// returned unchanged. Within Microsoft 365, an expired password is checked before
				// a disabled SMTP AUTH, which is checked before the general case.
				if (isAuth)
				{
					if (isGmail)
					{
						erroMsg = "O Gmail recusou a autenticação. Use uma SENHA DE APP (não a senha normal da conta): ative a verificação em 2 etapas e gere a senha em https://myaccount.google.com/apppasswords, depois cole o código de 16 caracteres no campo Senha.";
					}
					else if (isM365)
					{
						if (erroMsg.IndexOf("password has expired", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							erroMsg = "A senha da conta de envio EXPIROU no Microsoft 365 (código 5.7.139). Redefina a senha de " + remetente + " no portal (admin.microsoft.com > Usuários > Usuários ativos > Redefinir senha), ou entre em outlook.office.com com essa conta para trocar a senha. Depois informe a nova senha no campo Senha e clique em Salvar. (" + ex.Message + ")";
						}
						else if (erroMsg.IndexOf("5.7.30", StringComparison.OrdinalIgnoreCase) >= 0
							|| erroMsg.IndexOf("SmtpClientAuthentication is disabled", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							erroMsg = "O envio por SMTP (autenticação básica) está DESABILITADO para esta conta no Microsoft 365. Peça ao administrador para habilitar o SMTP AUTH na caixa de correio (Exchange Online PowerShell: Set-CASMailbox -Identity " + remetente + " -SmtpClientAuthenticationDisabled $false) e conferir a mesma opção nas configurações da organização. (" + ex.Message + ")";
						}
						else
						{
							erroMsg = "O Microsoft 365 recusou a autenticação. Confira o e-mail e a senha de envio. Se a conta usar verificação em duas etapas (MFA), o envio por SMTP não funciona com a senha normal: use uma conta de serviço sem MFA e com SMTP AUTH habilitado. Confira também servidor smtp.office365.com, porta 587 e a opção USAR SSL marcada. (" + ex.Message + ")";
						}
					}
					else
					{
						erroMsg = "Autenticação recusada pelo servidor de e-mail. Verifique o e-mail e a senha de envio. (" + ex.Message + ")";
					}
				}

				return Json(new { success = false, message = erroMsg });
			}

			// This is reached only when the server field is empty, because every send attempt
			// returns earlier.
			return Json(new { success = false, message = "Dados incompletos!" });
		}

		public IActionResult Externo(string? lempresa)
		{
			// A null company means the shared "Geral" settings are shown.
			if (lempresa == null) lempresa = "Geral";
			var hospitais = new SelectList("").ToList();
			hospitais.Insert(0, new SelectListItem { Value = "Geral", Text = "Geral" });

			var emps = reademps();

			// Company names come as a comma list, are sorted, and blanks are skipped. "Geral"
			// stays first because it is inserted before the sorted names.
			var empresas = emps.Split(",");
			Array.Sort(empresas);

			for (var a = 0; a < empresas.Length; a++)
			{
				if (empresas[a].Trim() != "")
				{
					hospitais.Insert(hospitais.Count, new SelectListItem { Value = empresas[a].Trim(), Text = empresas[a].Trim() });
				}
			}
			if (lempresa != null && lempresa != "")
			{
				if (hospitais != null && hospitais.Count > 0)
				{
					var empresaSelecionada = hospitais.Where(x => x.Value == lempresa).FirstOrDefault();
					if (empresaSelecionada != null) empresaSelecionada.Selected = true;
				}
			}

			ViewBag.ddlNomeEmpresa = hospitais;

			// The fixed order of connection types starts with an empty entry, so an unset type
			// shows blank.
			var tipos = new SelectList("").ToList();
			tipos.Insert(0, new SelectListItem { Value = "", Text = "" });
			tipos.Insert(1, new SelectListItem { Value = "Oledb", Text = "Oledb" });
			tipos.Insert(2, new SelectListItem { Value = "SQL", Text = "SQL" });
			tipos.Insert(3, new SelectListItem { Value = "Oracle", Text = "Oracle" });
			tipos.Insert(4, new SelectListItem { Value = "MySQL", Text = "MySQL" });
			tipos.Insert(5, new SelectListItem { Value = "Postgre", Text = "Postgre" });
			tipos.Insert(6, new SelectListItem { Value = "Firebird", Text = "Firebird" });
			tipos.Insert(7, new SelectListItem { Value = "GoogleDrive", Text = "GoogleDrive" });
			tipos.Insert(8, new SelectListItem { Value = "Odbc", Text = "Odbc" });

			// Each setting is read for the selected company. A stored `tipo_externo` marks its
			// matching entry as selected, and an unknown value leaves none selected.
			ViewBag.conexao_externo = obtem_externo("conexao_externo", lempresa);
			ViewBag.sql_externo = obtem_externo("sql_externo", lempresa);
			ViewBag.sql_externocad = obtem_externo("sql_externocad", lempresa);
			ViewBag.dominio_ad = obtem_externo("dominio_ad", lempresa);
			ViewBag.cvisib = obtem_externo("cvisib", lempresa);
			ViewBag.chavecripto = obtem_externo("chavecripto", lempresa);

			var ttipo_externo = obtem_externo("tipo_externo", lempresa);
			if (ttipo_externo != null && ttipo_externo != "")
			{
				var tipoSelecionado = tipos.Where(x => x.Value == ttipo_externo).FirstOrDefault();
				if (tipoSelecionado != null) tipoSelecionado.Selected = true;
			}
			ViewBag.tipo_externo = tipos;


			return View();
		}


		[HttpPost]
		public ActionResult salvarexterno([FromBody] SalvarInput Salvar)
		{

			var chnome = "ddlNomeEmpresa,tipo_externo,conexao_externo,sql_externo,sql_externocad,dominio_ad,cvisib,chavecripto";
			var chaves = chnome.Split(",");
			// `dados` must contain at least eight "||"-separated parts, because index 0 is the
			// company and indexes 1 to 7 match the remaining keys. Fewer parts make `dados[a]`
			// throw.
			var dados = (Salvar.dados ?? string.Empty).Split("||");

			var loja = dados[0].Trim();
			// A non-empty company prefixes each key, so "Geral" saves "Geral_tipo_externo". An
			// empty company saves the bare key names.
			if (loja != "") loja += "_";

			for (var a = 1; a <= chaves.Length - 1; a++)
			{
				var valorDado = dados[a];
				// INSERT OR REPLACE overwrites an existing key. Each key uses its own connection,
				// and the first failure returns at once, leaving earlier keys already saved.
				string query = "INSERT OR REPLACE INTO config (key, value) VALUES (@key, @value)";

				using (var conexao = new SQLiteConnection(fconexaoc()))
				{
					conexao.Open();
					using (var cmd = new SQLiteCommand(query, conexao))
					{
						var chave = loja + chaves[a];
						var valor = valorDado;
						cmd.Parameters.AddWithValue("@key", chave);
						cmd.Parameters.AddWithValue("@value", valor);

						try
						{
							cmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							return Json(new { success = false, message = "Erro ao alterar: " + ex.Message });
						}
					}
				}
			}
			return Json(new { success = true, message = traduz("Salvo com sucesso!") });
		}


		[HttpPost]
		public IActionResult Scriptstestar([FromBody] IConfigInput IConfig)
		{
			// Each listed table is read with `Select *` through the connection and key sent.
			// "permissoes" appears twice, so it is queried twice.
			var as_chave_AA = "Aplicativos,Autorizados,CamposCalculados,Cenarios,Conexoes,Config,Dicionario,Empresas,formatacaocondicional,permissoes,estats,ativos,tFavoritos,permissoes,Usuarios";

			var connectionString = IConfig.connectionString;

			var hRetorno = new StringBuilder();
			var chaves = as_chave_AA.Split(",");
			for (var la_i = 0; la_i < chaves.Length; la_i++)
			{
				try
				{
					// `hRetorno` is passed into the query helper and also collects exceptions
					// caught here. Any text in it after the loop counts as failure.
					var dt = ExecutaSQLDataTable(@"Select * from " + chaves[la_i], connectionString, IConfig.chave, "", "", 0, hRetorno);
					if (dt == null || dt.Rows.Count < 0)
					{
						var erroteste = hRetorno.ToString();
					}
				}
				catch (Exception e)
				{
					hRetorno.Append(@"Erro ao gerar script: " + chaves[la_i] + " : " + e.Message);
				}
			}

			if (hRetorno.Length > 0)
			{
				return Json(new { success = false, message = hRetorno.ToString() });
			}
			// The key is recorded as tested in config.ini only when every table read left no
			// message.
			cwrite(mpathr() + @"/config.ini", "scriptstestados", IConfig.chave, mpath(""));
			return Json(new { success = true });
		}

		[HttpPost]
		public IActionResult Scriptsativar([FromBody] IConfigInput IConfig)
		{
			// Activation requires `scriptstestados` and `scriptstransferidos` to both equal the
			// key sent, checked in that order. Only then is `scriptsativado` set to "true".
			var teste = cread(mpathr() + @"/config.ini", "scriptstestados", "", 0);
			if (teste != IConfig.chave)
			{
				return Json(new { success = false, message = "Os scripts precisam ser testados!" });
			}

			var migracao = cread(mpathr() + @"/config.ini", "scriptstransferidos", "", 0);
			if (migracao != IConfig.chave)
			{
				return Json(new { success = false, message = "Os dados não foram migrados ainda!" });
			}

			cwrite(mpathr() + @"/config.ini", "scriptsativado", "true", mpath(""));
			return Json(new { success = true });
		}

	}
}
