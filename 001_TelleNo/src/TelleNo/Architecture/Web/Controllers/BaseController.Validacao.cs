/*
 * Fills the ViewBag with the company logo path, the browser tab title and icon, and the session
 * admin and creator values, then checks the license. It prefers a license file named after the
 * host and falls back to a generic one. It reads one line from that file, takes the text after
 * "=", passes it through Encrypt, cuts it at "|" and compares it with the host name. When they
 * match and the stored "adate" value is a date, it checks a date kept in bin/app897.dll and then
 * the days left until the license date, writing messages through respwrite.
 */
using System;
        using System.Net;
        using System.IO;
        using Microsoft.AspNetCore.Http;
        using Microsoft.AspNetCore.Authentication;
        using Microsoft.AspNetCore.Authorization;
		using Microsoft.AspNetCore.Mvc;
		using Microsoft.AspNetCore.Http.Extensions;
		using Microsoft.Extensions.DependencyInjection;
        using Microsoft.VisualBasic;
        using Newtonsoft.Json;
        using ExcelDataReader;
        using System.Text;
        using BIWeb7.CustomHelpers;
        using System.Web;
        using System.DirectoryServices;
        using Microsoft.AspNetCore.Mvc.Razor;
        using Microsoft.AspNetCore.Mvc.Rendering;


        namespace TelleNo.Architecture.Web.Controllers
        {
            public partial class BaseController : Controller
            {



                public string validacao()
                {


                    // The logo is read for the company held in session "lempresa". A value that
                    // does not contain "images" (in lowercase) gets the prefix "images/", so
                    // "logo.png" becomes "images/logo.png".
                    ViewBag.logotipoempresa = reademp("logotipoempresa", Session("lempresa"));
                    if ((!string.IsNullOrEmpty(ViewBag.logotipoempresa) && Microsoft.VisualBasic.Strings.LCase(ViewBag.logotipoempresa).IndexOf("images") == -1))
                    {
                        ViewBag.logotipoempresa = "images/" + ViewBag.logotipoempresa;
                    }
                    // Titulo da aba do chrome
                    ViewBag.LabelmText = cread(mpathr() + "//config.ini", "biweb", "BI Web", 0).Trim();

                    // Mid from position 2 drops the first character, so the default
                    // "./SystemImages/favicon.ico" becomes "/SystemImages/favicon.ico".
                    ViewBag.vicon = Strings.Mid(cread(mpathr() + "//config_imagens.ini", "icon_abas", "./SystemImages/favicon.ico", 0), 2);

                    // An empty icon from config_imagens.ini falls back to the "icon_abas" key of
                    // config.ini, trimmed and kept whole.
                    if (ViewBag.vicon == "")
                    {
                        ViewBag.vicon = Strings.Trim(cread(mpathr() + "/config.ini", "icon_abas", "SystemImages/favicon.ico", 0));
                    }
                    ViewBag.adm = Session("adm");
                    ViewBag.criador = Session("criador");


                    // Rotina de validacao

                    string licenca, diretorio, maquinaName;
                    licenca = "";
                    // The working directory is the base for both license file paths and for
                    // bin/app897.dll.
                    diretorio = System.IO.Directory.GetCurrentDirectory();

                    System.String strHostName = System.Net.Dns.GetHostName();

                    // For host "SRV1" this is "<dir>/license_SRV1.dll". If that file is missing,
                    // "<dir>/license.dll" is tried.
                    maquinaName = diretorio + "/license_" + strHostName + ".dll";
                    if (!System.IO.File.Exists(maquinaName)) maquinaName = System.IO.Directory.GetCurrentDirectory() + "/license.dll";

                    if (System.IO.File.Exists(maquinaName))
                    {
                        string cdata = "";

                        string[] allLines = System.IO.File.ReadAllLines(maquinaName, System.Text.Encoding.UTF8);
                        // A file with four or more lines uses its second line, while a shorter
                        // file uses its first.
                        if (allLines.Length >= 4)
                        {
                            cdata = allLines[1];
                        }
                        else
                        {
                            cdata = allLines[0];
                        }
                        // InStr is 1-based and returns 0 when there is no "=", so Mid then keeps
                        // the whole line. For "name=ABC", i is 5 and the text from position 6,
                        // "ABC", is kept.
                        var i = Strings.InStr(cdata, "=");
                        cdata = Encrypt(Strings.Trim(Strings.Mid(cdata, i + 1)));
                        // Only the text before the first "|" is kept. For "host|x", j is 5 and
                        // Mid(1, 4) gives "host".
                        var j = Strings.InStr(cdata, "|");

                        if (j > 0)
                        {
                            cdata = Strings.Mid(cdata, 1, j - 1);
                        }


                        // The comparison is trimmed and case-insensitive. A mismatch writes a
                        // message naming the host and marks the license as "-2".
                        if (!string.Equals(Strings.Trim(Strings.LCase(cdata)), Strings.Trim(Strings.LCase(strHostName))) && !string.Equals(Strings.Trim(Strings.LCase(cdata)), Strings.Trim(Strings.LCase(strHostName))))
                        {
                            respwrite(traduz("<BR> Atenção, existe um problema com seu licenciamento, por favor, contate seu fornecedor - nome licenciado: "+strHostName), true);
                            licenca = "-2";
                        }
                        else if (Information.IsDate(cnum(Encrypt(nread(maquinaName, Encrypt("adate"))))))
                        {


                            // The "group1" date in bin/app897.dll must parse as a date and must
                            // not be later than now. Otherwise a message is written and "-2" is
                            // returned at once, before the expiry checks.
                            if (Information.IsDate(Strings.Trim(read(diretorio + "/bin/app897.dll", "group1", "", null, 0, null))))
                            {
                                if (DateTime.Parse(Strings.Trim(read(diretorio + "/bin/app897.dll", "group1", "", null, 0, null))) > DateTime.Now)
                                {
                                    
                                    respwrite(traduz("Você nao pode utilizar em data anterior."), false);
                                    return "-2";
                                }
                                FileSystem.Write(int.Parse(diretorio + "/app897.dll"), new object[] { "group1", DateTime.Now.Date, diretorio });
                            }
                            else
                            {
                                
                                respwrite(traduz("Você nao pode utilizar em data anterior."), false);
                                return "-2";
                            }


                            // DateDiff counts the days from now to the license date. Zero or fewer
                            // days means expired. From 1 to 10 days writes a renewal warning with
                            // the count, so 7 days left shows 7.
                            if (DateHelper.DateDiff(DateHelper.DateInterval.Day, DateTime.Now, DateTime.Parse(cnum(Encrypt(nread(maquinaName, Encrypt("adate")))))) <= 0)
                            {
                                respwrite(traduz("Atencao, sua licenca expirou."), false);
                                licenca = "-2";
                            }
                            else if (DateHelper.DateDiff(DateHelper.DateInterval.Day, DateTime.Now, DateTime.Parse(cnum(Encrypt(nread(maquinaName, Encrypt("adate")))))) <= 10)
                            {
                                respwrite(traduz("Atenção, você deve renovar sua licença em até ") + DateHelper.DateDiff(DateHelper.DateInterval.Day, DateTime.Now, DateTime.Parse(cnum(Encrypt(nread(maquinaName, Encrypt("adate")))))).ToString() + traduz(" dias."), false);
                                licenca = "-2";
                            }
                            if (DateHelper.DateDiff(DateHelper.DateInterval.Day, DateTime.Now, DateTime.Parse(cnum(Encrypt(nread(maquinaName, Encrypt("adate")))))) < 0)
                            {
                                licenca = "-2";
                            }

                        }


                    }
                    else
                    {
                        // No host-specific or generic license file exists in the working
                        // directory.
                        respwrite(traduz("Atenção, arquivo de licença não encontrato."), false);
                        licenca = "-2";
                    }





                    // Reaching the end returns an empty string. The "-2" return comes only from
                    // the stored-date checks above.
                    return "";
                }



            }


        }
