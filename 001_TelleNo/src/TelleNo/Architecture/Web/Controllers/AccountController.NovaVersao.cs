/*
 * Two POST endpoints report as JSON whether a new-version setup flow should be offered, based on
 * the company SQLite database one directory above the working directory. novaversao needs no
 * session and checks only that the file exists and that empresas has rows. novaversaoap needs a
 * logged-in session and a selected company. It also requires exactly one company and no
 * aplicativos rows for it. Both log exceptions to the console instead of throwing.
 */
using System.Data;
using System.Collections.Concurrent;
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Controllers;
using System.Text.Json;
using System.DirectoryServices;
using System.Linq;
using Microsoft.AspNetCore.Http;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Net.Sockets;
using DevExpress.Xpo.DB;

namespace TelleNo.Architecture.Web.Controllers;

public partial class AccountController : BaseController
{
	/// <summary>
	/// Returns false only when the database file exists and empresas has rows; a missing file
	/// returns true with an info hint.
	/// </summary>
	[HttpPost]
	public ActionResult novaversao() 
	{
		try
		{
			String dbfile = Directory.GetCurrentDirectory() + "/../BIWebIAdb/Empresas.db";
			if (System.IO.File.Exists(dbfile))
			{
				DataTable dtemp = ExecutaSQLDataTable("Select * from empresas", fconexaoemp(), "sqlite");
				if (dtemp != null && dtemp.Rows.Count > 0) return Json(new { response = false });
			}
			else
			{
				String info = "";
				if (Directory.Exists(mpathr() + "/BIWeb5")) info = "(Versão 5 detectada!)";
				else info = "(se no mesmo servidor)";

				return Json(new { response = true, info = info });
			}
		}
		catch (Exception e)
		{
			Console.WriteLine("Erro ao verificar nova versão: " + e.Message);
		}

		// Reached when empresas is empty or null, or after any exception.
		return Json(new { response = true });
	}
	[HttpPost]
	public ActionResult novaversaoap()
	{
		try
		{
			String lemp = Session("lempresa") ?? "";
			if (String.IsNullOrWhiteSpace(Session("login")))
				return Unauthorized(new {
					response = false,
					sessao = true,
					message = "Sessão inválida ou expirada. Atualize a página e faça login novamente."
				});
			// The placeholders "Selecione uma empresa" and "AuditoriaAcesso" count as no company,
			// compared case-insensitively.
			if (String.IsNullOrWhiteSpace(lemp) || String.Equals(lemp, "Selecione uma empresa", StringComparison.OrdinalIgnoreCase) || String.Equals(lemp, "AuditoriaAcesso", StringComparison.OrdinalIgnoreCase))
				return Json(new { response = false });
			String dbfile = Directory.GetCurrentDirectory() + "/../BIWebIAdb/Empresas.db";
			if (System.IO.File.Exists(dbfile))
			{
				DataTable dtemp = ExecutaSQLDataTable("Select * from empresas", fconexaoemp(), "sqlite");
				// With zero or several companies, control falls to the final false.
				if (dtemp != null && dtemp.Rows.Count == 1)
				{
					// Single quotes are doubled so the company name stays inside the SQL string
					// literal.
					dtemp = ExecutaSQLDataTable($"Select * from aplicativos where empresa='{lemp.Replace("'", "''")}'", fconexaoap(), "sqlite");
					if (dtemp != null && dtemp.Rows.Count > 0) return Json(new { response = false });
					// The key is the company name plus "_segmento", for example "Loja_segmento",
					// and defaults to an empty string.
					String segmento = cread(mpathr() + "/config.ini", $"{lemp}_segmento", "");
					
					return Json(new { response = true, segmento = segmento });
                }
			}	
		}
		catch (Exception e)
		{
			Console.WriteLine("Erro ao verificar nova versão: " + e.Message);
		}

		return Json(new { response = false });
	}
}
