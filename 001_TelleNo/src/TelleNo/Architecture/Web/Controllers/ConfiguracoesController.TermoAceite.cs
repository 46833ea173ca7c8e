/*
 * Replaces the stored terms PDF with an uploaded file, keeping the previous copy as a dated
 * backup, then writes an empty "_primacesso" entry into config.ini for each user it can find. The
 * request is handled in one pass: the file is validated, the old file is moved aside, the new one
 * is written, and the change is logged. Users are gathered from Active Directory when a domain is
 * configured on Windows, and then either from an external data source or from the local SQLite
 * "usuarios" table. Errors come back as a JSON status with a message rather than as HTTP errors.
 */
#pragma warning disable 1591

namespace TelleNo.Architecture.Web.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.DirectoryServices;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using iText.IO.Image;
    using iText.Kernel.Pdf;
    using iText.Layout;
    using iText.Layout.Element;
    using iText.Layout.Properties;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.Extensions.Configuration;
    using Newtonsoft.Json;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http.Features;
    using Hangfire;
    using Hangfire.Server;
    using static Microsoft.VisualBasic.Interaction;
    using static Microsoft.VisualBasic.Information;
    using static Microsoft.VisualBasic.FileSystem;
    using static Microsoft.VisualBasic.Strings;

    public partial class ConfiguracoesController : BaseController
    {
        public async Task<IActionResult> SubirPDF()            {

            try
            {
                // Only the first uploaded file is used; a request with no files throws here and is
                // answered by the outer catch as a false status with the exception message.
                var file = HttpContext.Request.Form.Files[0];
                // A lower-cased substring test on the file name, so "Termo.PDF" passes, and so
                // does any name that contains ".pdf" anywhere.
                if (LCase(file.FileName).IndexOf(".pdf") == -1)
                {
                    return Json(new RespostaStatusMensagem<bool, string>(false, "Somente arquivo pdf é permitido upload!"));
                }

                var FilesResult = new List<string>();
     

                string path = mpathr() + "/wwwroot/upload/termo.pdf";
                // The backup name comes from DateTime.Today formatted in the current culture, with
                // '/', ':' and spaces turned into '_'. Because Today carries no time of day, every
                // upload on the same day gets the same name.
                string pathbkp = mpathr() + "/wwwroot/upload/termo_" + DateTime.Today.ToString().Replace("/", "_").Replace(":", "_").Replace(" ", "_") + ".pdf";

                var uploadFolder = $"{mpathr()}/wwwroot/upload";
                if (!Directory.Exists(uploadFolder))
                {
                    CreateDirectory1(uploadFolder);
                }

                // The current terms file is moved aside before the new one is written. A second
                // upload on the same day replaces that day's backup.
                if (System.IO.File.Exists(path))
                {
                    // The overwrite flag lets the move replace an existing backup with the same
                    // name instead of throwing.
                    System.IO.File.Move(path, pathbkp, true);
                }

                FilesResult.Add(path);

                // sobe reports failure as a non-empty string, so an empty result is the only
                // success case.
                string erro = sobe(path, file).Result;

                if (erro != "")
                {
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz($"Erro ao subir imagem: {erro}")));
                }
                else
                {
                    string login = ContextManager.GetValue("login") ?? string.Empty;
                    string eempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                    // Records the change in config.ini under "acao" before any user entries are
                    // written.
                    cwrite(mpathr() + "/config.ini", "acao", "termo alterado: " + DateTime.Today.ToString(), mpathr());
                    grava_log_operacoes(login, "Funcionalidades", eempresa, "Upload Aceite", "");

                    // The domain name is stored encrypted in config.ini, so it is read, trimmed
                    // and decrypted before use. The AD pass runs only on Windows and only when
                    // that value is not empty.
                    string usuario1 = Trim(cread($"{mpathr()}/config.ini", "dominio_ad", "", 0));
                    usuario1 = decifrar(usuario1, false, false, "");
                    if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(usuario1))
                    {
                        try
                        {

                            string domainname = usuario1;
                            string prefixo = "LDAP://";

                            if (string.IsNullOrEmpty(domainname))
                                domainname = System.Environment.UserDomainName;

                            DirectoryEntry domEntry = new DirectoryEntry(prefixo + domainname);
                            // The filter limits results to user accounts of person category, and
                            // only four attributes are loaded for each one.
                            DirectorySearcher domSearcher = new DirectorySearcher(domEntry, "(&(objectClass=user)(objectCategory=person))");

                            domSearcher.PropertiesToLoad.Add("cn");
                            domSearcher.PropertiesToLoad.Add("userPrincipalName");
                            domSearcher.PropertiesToLoad.Add("sAMAccountName");
                            domSearcher.PropertiesToLoad.Add("mail");
                            domSearcher.Sort.PropertyName = "sAMAccountName";

                            var esquema = mpathr() + "/" + eempresa;

                            foreach (SearchResult result in domSearcher.FindAll())
                            {
                                // Each account's entry is keyed by its sAMAccountName. An
                                // exception anywhere in this loop ends the AD pass at the inner
                                // catch, and the steps after it still run.
                                var usernameval = result.Properties["sAMAccountName"][0].ToString();
                                if (usernameval != null && usernameval != "")
                                {
                                    cwrite(mpathr() + "/config.ini", usernameval + "_primacesso", "", mpathr());
                                }

                            }

                        }
                        catch (Exception e)
                        {
                            // The failure is kept in ViewBag rather than thrown, so the upload
                            // still ends with a success status.
                            ViewBag.limiteInnerText = "Erro ao conectar no AD: " + e.Message;
                            ViewBag.limiteVisible = true;
                        }
                    }

                    // verifica integracao padrao

                    var sql_externocad = obtem_externo("sql_externocad", eempresa);
                    // The external source is used only when all three settings exist for the
                    // current company. If any of them is blank, users are read from the local
                    // SQLite table instead.
                    var conexao_externo = obtem_externo("conexao_externo", eempresa);
                    var tipo_externo = obtem_externo("tipo_externo", eempresa);
                    if (!string.IsNullOrEmpty(Trim(sql_externocad)) & !string.IsNullOrEmpty(Trim(conexao_externo)) & !string.IsNullOrEmpty(Trim(tipo_externo)))
                    {
                        ViewBag.btnExcluircliVisible = false;
                        ViewBag.btnExcluiradmVisible = false;
                        // The query template may contain #login# and #senha# placeholders, which
                        // are filled from the session with single quotes doubled.
                        sql_externocad = sql_externocad.Replace("#login#", (ContextManager.GetValue("login") ?? "").Replace("'", "''"));
                        sql_externocad = sql_externocad.Replace("#senha#", (ContextManager.GetValue("senha") ?? "").Replace("'", "''"));
                        // The literal "path" inside the stored connection string is replaced with
                        // the application root before the query runs.
                        var dt_users = ExecutaSQLDataTable(sql_externocad, conexao_externo.Replace("path", mpathr()), tipo_externo);
                        if (dt_users != null)
                            for (var j = 0; j <= dt_users.Rows.Count - 1; j++)
                            {
                                // External rows must have a "login" column, and blank logins are
                                // skipped.
                                var usuario_user = Trim(dt_users.Rows[j]["login"].ToString());
                                var nome_amiga = decifrar(Trim(readu("amigavel", usuario_user)));
                                if (!string.IsNullOrEmpty(Trim(usuario_user)))
                                {
                                    cwrite(mpathr() + "/config.ini", usuario_user + "_primacesso", "", mpathr());
                                }
                            }
                    }
                    else
                    {
                        string camposextras1 = "";
                        if (eempresa != null && eempresa != "")
                        {
                            // Limits the non-shared users to the current company or to rows with
                            // an empty company. It is applied only to the second query.
                            camposextras1 = " and (empresa='" + eempresa.Replace("'", "''") + "' or empresa='')";
                        }
                        // Users flagged multi = 'True' are all processed, whatever their company.
                        var mSQL = "Select * from usuarios where multi = 'True'";
                        var dt_users = ExecutaSQLDataTable(mSQL, fconexaou(), "sqlite");
                        for (var i = 0; i <= (dt_users?.Rows.Count ?? 0) - 1; i++)
                        {
                            // Stored user names are encrypted and are decrypted before they are
                            // used as config keys.
                            var usuario_user = decifrar(dt_users?.Rows[i]["usuario"].ToString() ?? "");
                            if (!string.IsNullOrEmpty(Trim(usuario_user)))
                                cwrite(mpathr() + "/config.ini", usuario_user + "_primacesso", "", mpathr());
                        }

                        mSQL = "Select * from usuarios where multi <> 'True'" + camposextras1;
                        var dt_users1 = ExecutaSQLDataTable(mSQL, fconexaou(), "sqlite");
                        for (var i = 0; i <= (dt_users1?.Rows.Count ?? 0) - 1; i++)
                        {
                            var usuario_user = decifrar(dt_users1?.Rows[i]["usuario"].ToString() ?? "");
                            if (!string.IsNullOrEmpty(Trim(usuario_user)))
                            {
                                var empresa_user = decifrar(dt_users1?.Rows[i]["empresa"].ToString() ?? "");
                                var esquema = mpathr() + "/" + eempresa;
                                var tiposuper = "";
                                var admsuper = dt_users1?.Rows[i]["adm"].ToString() ?? "";
                                if (!string.IsNullOrEmpty(Trim(admsuper)))
                                    tiposuper = admsuper;
                                // Mapping example: "sim" gives Administrador, "criador" first
                                // falls to Cliente and is then overridden to Criador, and any
                                // other value ends as Cliente.
                                if (admsuper == "true" | admsuper == "sim")
                                    tiposuper = "Administrador";
                                else
                                    tiposuper = "Cliente";
                                if (admsuper == "criador")
                                    tiposuper = "Criador";
                                if (admsuper == "usuario")
                                    tiposuper = "Usuario";

                                var nome_amiga = decifrar(dt_users1?.Rows[i]["amigavel"].ToString() ?? "");
                                if (nome_amiga == "")
                                    nome_amiga = usuario_user;
                                var ucriadorsuper = dt_users1?.Rows[i]["ucriador"].ToString() ?? "";

                                // The entry is skipped only when all of these hold: the user has a
                                // creator, is not the logged-in user, has adm "true" or "sim", and
                                // the logged-in user is neither that creator nor "adm" nor
                                // "master".
                                if (!((!string.IsNullOrEmpty(ucriadorsuper)) & (usuario_user != ContextManager.GetValue("login"))) || !(admsuper == "true" | admsuper == "sim") || !((ucriadorsuper != ContextManager.GetValue("login")) & (ContextManager.GetValue("login") != "adm") & (ContextManager.GetValue("login") != "master")))
                                {
                                    // A session whose adm is "usuario" writes entries only for
                                    // Cliente users that have a creator, and skips every other
                                    // user.
                                    if (!((ContextManager.GetValue("adm") == "usuario") & (string.IsNullOrEmpty(ucriadorsuper) | (tiposuper != "Cliente"))))
                                    {
                                        cwrite(mpathr() + "/config.ini", usuario_user + "_primacesso", "", mpathr());
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached after a successful write, whether or not the AD step failed.
                return Json(new RespostaStatus<bool>(true));
            }
            catch (Exception e)
            {
                // Any other exception, including one from a database query or a config write, is
                // returned as a false status with its message. Steps done before the exception
                // stay in place.
                return Json(new RespostaStatusMensagem<bool, string>(false, e.Message));
            }
        }
    }
}
