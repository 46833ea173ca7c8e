/*
 * Gates a login on a license check against a remote web service, when that check is switched on.
 * The settings come from modulos.ini in the current directory and are passed through decifrar. The
 * response text is scanned by position rather than parsed. Failures put a message in
 * ViewBag.lmsgboxText, and a true result still comes back for the "adm" and "master" logins or
 * when the context value "adm" is "sim".
 */
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Authentication.Cookies;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc;
using System.Security.Principal;
using Newtonsoft.Json;
using System.Data;
using Microsoft.VisualBasic;
using Microsoft.CSharp.RuntimeBinder;



namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AccountController : BaseController
    {
        /// <summary>
        /// Returns true when the check is off or passes; callers are expected to set
        /// ViewBag.txtloginText first, as the admin tests read it.
        /// </summary>
        [NonAction]
        public bool ws()
        {
            bool functionReturnValue = default;
            // Only reached at the end when the flag is not "true", so a disabled check counts as
            // passing.
            functionReturnValue = true;
            string licenca = null;
            try
            {
                licenca = read(Directory.GetCurrentDirectory() + "//modulos.ini", "ativar_WS", "false");
                if (!string.IsNullOrEmpty(licenca))
                {
                    licenca = decifrar(licenca);
                }
                if (licenca == "true")
                {
                    string sUrl, chaveClienteWeb, senhaGerenciador, chaveProprietaria, paragms;
                    sUrl = decifrar(Strings.Trim(read(Directory.GetCurrentDirectory() + "//modulos.ini", "url_WS", "")));
                    chaveClienteWeb = decifrar(Strings.Trim(read(Directory.GetCurrentDirectory() + "//modulos.ini", "chave_WS", "")));
                    senhaGerenciador = Strings.Trim(decifrar(read(Directory.GetCurrentDirectory() + "//modulos.ini", "contrachave_ws", "")));

                    chaveProprietaria = decifrar(Strings.Trim(read(Directory.GetCurrentDirectory() + "//modulos.ini", "chavepropria_WS", "")));
                    // Both keys go into the query string as they are, without URL encoding.
                    paragms = "?chave=" + chaveClienteWeb + "&chavepropria=" + chaveProprietaria;

                    HttpClient client = new HttpClient
                    {
                        Timeout = TimeSpan.FromSeconds(12)
                    };

                    var wsmsg = decifrar(Strings.Trim(read(Directory.GetCurrentDirectory() + "//modulos.ini", "wsmsg", traduz("Retorno FALSO: dados inválidos, acesso não autorizado!"))));
                    // Blocks on the request; a timeout after 12 seconds or an HTTP error lands in
                    // the catch.
                    var retornotest = client.GetStringAsync(sUrl + paragms).Result;

                    int posContraChave, posRetorno, posMsg, posFinal;
                    posContraChave = Strings.InStr(retornotest, "contraChave");
                    posRetorno = Strings.InStr(retornotest, "retorno");
                    posMsg = Strings.InStr(retornotest, "error");
                    // InStr is 1-based, so for "retorno":false with the r at position p, position
                    // p+9 is the f and five characters read "false".
                    if (Strings.Trim(Strings.LCase(Strings.Mid(retornotest, posRetorno + 9, 5))) == "false")
                    {
                        posFinal = Strings.InStr(posMsg, retornotest, "]");
                        // For "error":["bad"] with the e at 1, the text starts at 10 and the ] is
                        // at 14, so the length is 14-1-10=3, giving "bad".
                        if ((posFinal - posMsg - 10) > 0)
                            ViewBag.lmsgboxText = Strings.Mid(retornotest, posMsg + 9, posFinal - posMsg - 10);
                        else
                            ViewBag.lmsgboxText = "Erro na validação!";
                        if (ViewBag.txtloginText == "adm" | ViewBag.txtloginText == "master" | ContextManager.GetValue("adm") == "sim")
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    int posFim = Strings.InStr(posContraChave, retornotest, ",");
                    // For "contraChave":"abc", with the c at 10 and the comma at 28, the value
                    // starts at 24 and its length is 28-10-15=3.
                    if ((Strings.Mid(retornotest, posContraChave + 14, posFim - posContraChave - 15) ?? "") != (senhaGerenciador ?? ""))
                    {
                        ViewBag.lmsgboxText = "Erro de Parâmetros de Webservice.";
                        if (ViewBag.txtloginText == "adm" | ViewBag.txtloginText == "master" | ContextManager.GetValue("adm") == "sim")
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                ViewBag.lmsgboxText = "Erro de conexão para licenciamento!";
                if (ViewBag.txtloginText == "adm" | ViewBag.txtloginText == "master" | ContextManager.GetValue("adm") == "sim")
                {
                    return true;
                }
                else
                {
                    // For other logins, a failure counts as passing only if licenca is still null
                    // or empty, for example when reading the flag threw.
                    return string.IsNullOrEmpty(licenca);
                }
            }

            return functionReturnValue;
        }

    }
}
