/*
 * Activates a licence for this installation from the customer login and password held in ViewBag.
 * licenciar first checks that both values are present and that the login has no space. It then
 * asks a contract service for the licence text, and asks a serial service when that answer is
 * unusable. On a negative answer it reports failure; otherwise it empties the file at vp and
 * refills it with encrypted keys and values through iniwrite. Along the way it sets ViewBag flags
 * that swap the form between the licensing fields and the normal login fields, and it returns true
 * or false boxed as object.
 */
using DevExpress.AspNetCore.Reporting;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.Web;
using DevExpress.XtraReports.UI;
using ExcelDataReader;
using Hangfire;
using Hangfire.Annotations;
using Hangfire.Common;
using Hangfire.Storage.SQLite;
using TelleNo.Architecture.Web.Controllers;
using DevExpress.DashboardWeb;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Security.Cryptography;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Data.Common;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Docnet.Core.Models;
using Newtonsoft.Json.Serialization;
using SixLabors.ImageSharp;

namespace TelleNo.Architecture.Web.Controllers;

public partial class AccountController : BaseController
{
    /// <summary>
    /// NonAction keeps MVC from routing requests here; gname is the computer name sent to the
    /// services and stored as cname, and vp is the path of the licence file that is truncated and
    /// refilled.
    /// </summary>
    [NonAction]
    public Object licenciar(string gname, string vp)
    {
        string fin;
        bool remoteLicenseValid = false;

        object function_return = default;
        try
        {
            // InStr returns 0 when no space is found, so any login containing a space goes to the
            // else branch with the "incorrect" message.
            if (ValidaDados(ViewBag.loginclienteText) && ValidaDados(ViewBag.senhaclienteText) && Strings.InStr(ViewBag.loginclienteText, " ") <= 0)
            {
                // Sets TLS 1.2 process-wide for ServicePointManager-based connections before any
                // request is made.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // addjob runs here with the raw credentials before any licence check, and runs
                // again after a successful activation.
                addjob(ViewBag.loginclienteText, ViewBag.senhaclienteText);
                string fini = (string)(ViewBag?.loginclienteText ?? string.Empty);
                string seri = (string)(ViewBag?.senhaclienteText ?? string.Empty);
                string redeWeb = gname;
                ContextManager.SetValue("cnpj", fini);
                // Escaping each value keeps characters such as & or = in the password from
                // breaking the query; param4 is always "webb".
                string queryLicenca = "param1=" + Uri.EscapeDataString(fini) + "&param2=" + Uri.EscapeDataString(seri) + "&param3=" + Uri.EscapeDataString(redeWeb) + "&param4=webb";
                fin = string.Empty;
                remoteLicenseValid = false;
                try
                {
                    using (var licencaClient = new HttpClient())
                    {
                        licencaClient.Timeout = TimeSpan.FromSeconds(8);
                        // .Result blocks the request thread until the reply arrives or the
                        // 8-second timeout throws, and the empty catch below swallows that
                        // exception.
                        using (var licencaResponse = licencaClient.GetAsync("https://contracts.example/ContratosRecorrentes/api/contrato" + "?" + queryLicenca).Result)
                        {
                            if (licencaResponse.IsSuccessStatusCode)
                            {
                                fin = licencaResponse.Content.ReadAsStringAsync().Result.Trim();
                                string finLower = fin.ToLowerInvariant();
                                // Here "valid" means the contract service gave an answer the later
                                // check can judge: either a negative reply such as "nao" or "f",
                                // or a payload starting with "oem," that contains the cname,
                                // empresas and logins sections. Any other text, an error status or
                                // an exception leaves it false.
                                remoteLicenseValid = finLower.Length == 0
                                                     || finLower == "nao"
                                                     || finLower == "não"
                                                     || finLower == "falso"
                                                     || finLower == "fin"
                                                     || finLower == "f"
                                                     || (finLower.StartsWith("oem,") && finLower.Contains("|cname,") && finLower.Contains("|empresas,") && finLower.Contains("|logins,"));
                            }
                        }
                    }
                }
                catch
                {
                }

                // The serial service is queried only when the first answer was unusable; a failure
                // here is not caught locally and lands in the outer catch.
                if (!remoteLicenseValid)
                {
                    using (var licencaClient2 = new HttpClient())
                    {
                        licencaClient2.Timeout = TimeSpan.FromSeconds(12);
                        fin = licencaClient2.GetStringAsync("https://serials.example/biweb/serial.aspx" + "?" + queryLicenca).Result;
                    }
                }

                // Mid is 1-based, so the test rejects empty text, "nao", "não" or "fin" in the
                // first three characters, "falso" in the first five, or exactly "F"; these
                // comparisons are case-sensitive.
                if (string.IsNullOrEmpty(Strings.Trim(fin)) | Strings.Trim(Strings.Mid(fin, 1, 3)) == "nao" | Strings.Trim(Strings.Mid(fin, 1, 3)) == "não" | Strings.Trim(Strings.Mid(fin, 1, 5)) == "falso" | Strings.Trim(Strings.Mid(fin, 1, 3)) == "fin" | Strings.Trim(fin) == "F")
                {
                    if (ViewBag != null)
                    {
                        ViewBag.lmsgboxText = traduz("Login ou senha do site inválidos!");
                        ViewBag.ASPxButton1Text = traduz("Licenciar");
                        ViewBag.Label1Visible = true;
                        ViewBag.Label5Visible = true;
                        ViewBag.loginclienteVisible = true;
                        ViewBag.senhaclienteVisible = true;
                        ViewBag.txtloginEnabled = false;
                        ViewBag.txtsenhaEnabled = false;
                        ViewBag.Label2Visible = false;
                        ViewBag.Label3Visible = false;
                        ViewBag.txtloginVisible = false;
                        ViewBag.txtsenhaVisible = false;
                    }

                    function_return = false;
                }
                else
                {
                    // The answer splits on "|" into sections and its first section on "," into
                    // fields; for "oem,ABC,30|cname,..." linha1 is ["oem","ABC","30"], giving key
                    // Encrypt("oem") and value Encrypt("ABC" + ce). A first section with fewer
                    // than two fields throws and ends in the outer catch.
                    string[] linha0 = Strings.Split(fin, "|", -1, CompareMethod.Binary);
                    string[] linha1 = Strings.Split(linha0[0], ",", -1, CompareMethod.Binary);
                    string cb = Encrypt(Strings.Trim(linha1[0]));
                    string ce = "";
                    // UBound returns the last index, so ce is set only when there are at least
                    // five sections, and it carries the fifth section with a leading "|".
                    if (Information.UBound(linha0, 1) >= 4)
                    {
                        ce = "|" + linha0[4];
                    }

                    string cbs = Encrypt(Strings.Trim(linha1[1]) + ce);
                    // Opening with append set to false empties the file at vp, so the entries
                    // written next do not mix with an older licence.
                    using (var lel = new StreamWriter(vp, false, System.Text.Encoding.UTF8))
                        lel.Write("");
                    iniwrite(vp, cb, cbs, mpathr());
                    iniwrite(vp, Encrypt("cname"), Strings.Trim(Encrypt(gname)), mpathr());
                    iniwrite(vp, Encrypt("empresas"), Encrypt("fenravel"), mpathr());
                    iniwrite(vp, Encrypt("logins"), Encrypt(Strings.Trim(ViewBag?.loginclienteText)), mpathr());
                    iniwrite(vp, Encrypt("logincliente"), Encrypt(ViewBag?.loginclienteText), mpathr());
                    iniwrite(vp, Encrypt("senhacliente"), Encrypt(ViewBag?.senhaclienteText), mpathr());
                    // The third field, when present, is stored unencrypted under the encrypted key
                    // "qtdias".
                    if (linha1.Length >= 3)
                    {
                        iniwrite(vp, Encrypt("qtdias"), linha1[2].Trim(), mpathr());
                    }

                    addjob(ViewBag?.loginclienteText, ViewBag?.senhaclienteText);
                    if (ViewBag != null)
                    {
                        ViewBag.lmsgboxText = traduz("Licenciado com sucesso!");
                        ViewBag.ASPxButton1Text = traduz("Acessar");
                        ViewBag.txtloginText = "";
                        ViewBag.txtsenhaText = "";
                        ViewBag.txtloginEnabled = true;
                        ViewBag.txtsenhaEnabled = true;
                        ContextManager.SetValue("licenciar", "");

                        ViewBag.Label2Visible = true;
                        ViewBag.Label3Visible = true;
                        ViewBag.txtloginVisible = true;
                        ViewBag.txtsenhaVisible = true;
                        ViewBag.Label1Visible = false;
                        ViewBag.Label5Visible = false;
                        ViewBag.loginclienteVisible = false;
                        ViewBag.senhaclienteVisible = false;
                        // status_con in config.ini is written only when Config.db exists in the
                        // BIWebIAdb folder beside the application path.
                        if (System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Config.db"))
                        {
                            cwrite(mpathr() + "//config.ini", "status_con", Cifra("sim", ""), mpathr());
                        }

                        // Replaces the "Acessar" caption set earlier in this branch, so the button
                        // ends up reading "Entrar".
                        ViewBag.ASPxButton1Text = traduz("Entrar");
                    }

                    function_return = true;
                }
            }
            else
            {
                // This branch uses ViewBag without the null check made in the other branches.
                ViewBag.lmsgboxText = traduz("Login ou senha do site incorretos!");
                function_return = false;
            }
        }
        catch (Exception ex)
        {
            // An error mentioning "no such table: config" counts as success and returns true with
            // no log entry and no message.
            if (ex.Message.IndexOf("no such table: config") >= 0)
            {
                function_return = true;
            }
            else
            {
                // Other errors are logged, and the message shown includes the exception text and
                // the computer name, all passed through traduz as one string.
                grava_log("erro ao licenciar", ex.Message, "", 1);
                ViewBag.lmsgboxText = traduz("Erro ao Licenciar: " + ex.Message + " computador: " + gname);
                function_return = false;
            }
        }

        return function_return;
    }
}
