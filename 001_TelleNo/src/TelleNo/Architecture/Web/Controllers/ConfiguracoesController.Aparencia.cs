/*
 * Builds the appearance settings page that the view uses to show current menu and login-screen
 * settings. The action first reads a few values from an INI file. It then resolves the user from
 * query, form and session values. It stops early with a redirect or a plain-text result when the
 * login is missing, the license check returns "-2" or the session "adm" flag is not "sim".
 * Otherwise it fills ViewBag with dropdown lists for fonts, alignments, themes and language. When
 * the SQLite config table has rows, each stored setting is copied into ViewBag and the matching
 * dropdown entries are looked up and flagged as selected.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using strings = Microsoft.VisualBasic.Strings;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConfiguracoesController : BaseController
    {
        public IActionResult Aparencia()
        {
            var modulo = string.Empty;
            string conexao = "";
            string login;
            string senha = "";
            string DBpath = cread(mpathr() + "//config.ini", ContextManager.GetValue("login") + "_ultempresa");

            var mcor = new List<SelectListItem>(new SelectList(""));
            // The settings read here come from config.ini in the mpathr() folder and are trimmed.
            // An empty value for transp, tema or cardcolor leaves the related ViewBag entry unset.
            var transp = cread(mpathr() + "//config.ini", "loadingtransp").Trim();
            // Divided as a fraction, so for example "75" gives 0.75 and "150" gives 1.5. A
            // non-numeric value throws here, and nothing catches it.
            if (transp != "") { ViewBag.transp = int.Parse(transp) / 100.0; }
            // The trimmed result goes straight to the label text, even when it is empty.
            transp = cread(mpathr() + "//config.ini", "biweb", "BI Web").Trim(); ViewBag.LabelmText = transp;
            transp = cread(mpathr() + "//config.ini", "tema").Trim();
            if (transp != "") { ViewBag.tema = transp; }
            transp = cread(mpathr() + "//config.ini", "cardcolor").Trim();
            if (transp != "")
            {
                // ColorConverter accepts names or hex strings, so "#FF8000" yields r=255, g=128,
                // bx=0. A value it cannot parse throws here, and nothing in this action catches
                // it.
                var colorConverter = new ColorConverter();
                if (colorConverter.ConvertFromString(transp) is Color color)
                {
                    ViewBag.r = color.R;
                    ViewBag.g = color.G;
                    ViewBag.bx = color.B;
                }
            }
            // These are the defaults the view starts from. Configuration and favorites begin
            // visible and may be hidden by the permission check further down.
            ViewBag.ccVisible = false;  ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;  ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;
            // Appending the estatistica.mdb path to the value read from config.ini builds an OLE
            // DB style connection string.
            conexao = cread(mpathr() + "//config.ini", "conexao32e", "conexao64e");
            conexao += mpathr() + "//estatistica.mdb";
            // The scheme and host are joined into one string and searched for the substring
            // "62102". When it matches, the licensing and history links are given targets;
            // otherwise those ViewBag entries stay unset.
            if ($"{Request.Scheme}://{Request.Host}".IndexOf("62102") >= 0)
            {
                ViewBag.licenc1Href = "licenciamento";
                ViewBag.licenc2Href = "licenciamento";
                ViewBag.A2Href = "Historico";
            }
            // Each value is taken from the query string first. Later steps fill only the ones
            // still empty, so a query value always wins over form or session values.
            modulo = Request.Query["modulo"].ToString();
            senha = Request.Query["senha"].ToString();
            login = Request.Query["login"].ToString();
            // The form is read only for form-encoded requests with at least one field, so a plain
            // GET skips this block.
            if (Request.HasFormContentType && Request.Form != null  && Request.Form.Count() > 0)
            {
                if (modulo == "") modulo = Request.Form["modulo"].ToString();
                // The module has two form field names and falls back to "hmodulo" when "modulo" is
                // blank.
                if (modulo.Trim() == "") modulo = Request.Form["hmodulo"].ToString();
                if (senha.Trim() == "") senha = Request.Form["senha"].ToString();
                // The password falls back to the session value only inside this block, so a
                // request without form fields keeps whatever the query gave.
                if (senha.Trim() == "") senha = ContextManager.GetValue("senha") ?? string.Empty;
                if (login.Trim() == "") login = Request.Form["login"].ToString();
            }
            // The session is the last source for the module and login. After this line an empty
            // login means none of the three sources had one.
            if (modulo == "") modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            if(login.Trim() == "") login = ContextManager.GetValue("login") ?? string.Empty;

            // Without a login, no further settings are loaded and the user is sent to the exit
            // action.
            if (string.IsNullOrEmpty(login))
            {
                return RedirectToAction("Modulos_sair");
            }

            // validacao() is called only after a login is known. The "-2" result ends the request
            // with a plain text message instead of a view.
            if (validacao() == "-2")
            {
                return Content("Licenciamento inválido.");
            }

            // The non-short-circuit & evaluates all three lookups. The menus are hidden unless the
            // login is "adm" or "master", or "multi" is "true".
            if (ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master" & ContextManager.GetValue("multi") != "true")
            {
                // mempresasVisible is only ever set to false in this action, so any other value
                // comes from the view's own default.
                ViewBag.mconfiguracoesVisible = false;  ViewBag.mempresasVisible = false;
            }

            mcor.Insert(0, new SelectListItem()
            {
                Value = "Selecione uma empresa",
                Text = "Selecione uma empresa"
            });
            // A relative "./" prefix is rewritten to "~/" before the existence check, which looks
            // it up under the web root; the default image is used whenever it is not found.
            var logox = readu("logo", login).Replace("./", "~/");
            if (ArquivoDoSiteExiste(logox))
            {
                ViewBag.imgUsuarioImageUrl = logox;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            modulo = mpath("");
            // The display name is read per login and passed through decifrar. The full result is
            // used as the tooltip before any shortening.
            var ucase = decifrar(readu("amigavel", login));

            ViewBag.Lblusuariotooltip = ucase;
            // Names longer than 15 characters are cut. A 20-character name becomes its first 15
            // characters plus "...", 18 characters in all.
            if (ucase.Length > 15)
            {
                ucase = ucase.Substring(0, 15) + "...";
            }
            // VisualBasic Trim returns an empty string for a null argument, so an unset label also
            // falls back to the session login.
            if (string.IsNullOrEmpty(strings.Trim(ViewBag.lblusuarioText)))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }
            // This check runs after the user and menu values are prepared. If it fails, the
            // notification message is set and the user is redirected to the exit action.
            if (Session("adm") != "sim")
            {
                ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!","erro");
                return RedirectToAction("modulos_sair");
            }

            // Campos is a comma-separated list of the text and select field names the view works
            // with. The dropdown names in it (fontegrupo, aligngrupo, fontetitulo, alinhamento,
            // themes, language) match the SelectLists built below.
            var campos = "fontegrupo,aligngrupo,fontetitulo,alinhamento,themes";
            campos = campos + ",wlogo,hlogo,title,biweb,loadingname,loadingsave,loadingtransp,nmodoa,tamletragrupo,tamletratitulo,fsizen,fsize,fname";
            campos = campos + ",cardcolorlogin,cardcolor,cardcolormodulos,cardcolormoduloscabec,corletragrupo,corletratitulo,fundo,letra,letragrupo,txtlabellogin,txtlabelsenha,cancelarcolor,saircolor,corletratitulofo,language";
            campos = campos + ",ModernMenuColumnCount,ModernMenuProjectAlign,ModernMenuGroupFontFamily,ModernMenuGroupTextColor,ModernMenuGroupFontSize,ModernMenuGroupTitleAlign,ModernMenuCardTitleFontSize,ModernMenuCardBackgroundColor,ModernMenuCardTextColor,url1,url2";
            campos = campos + ",base64ImageWidth,base64ImageHeight,base64ImageDpi";
            ViewBag.Campos = campos;
            // Ccheck lists the checkbox and radio field names in the same comma-separated form.
            // Each one is read from the config table further down.
            var campos_checkbox = "btransp,rdbMenuBotaoAltern,rdbMenuArvore,ocultar1w,ocultar2w,licenciado,licenciadoo,nimagem,ocultar3,ocultar1,esqueceu,backup,asenha,appsair,appsenha,ocultarBotaoWhatsApp";
            campos_checkbox = campos_checkbox + ",vload,alignCenter,alignright,xgrupo,boldgrupo,italicgrupo,underlinegrupo,boldtitulo,italictitulo,underlinetitulo,esquerda,alignLeft,collapse,rdbMenuModern";
            campos_checkbox = campos_checkbox + ",ModernMenuHideGroups,ModernMenuGroupBold,ModernMenuGroupItalic,ModernMenuGroupUnderline,ModernMenuCardTitleBold,ModernMenuCardTitleItalic,ModernMenuCardTitleUnderline,MenuGroupsStartOpen";
            ViewBag.Ccheck = campos_checkbox;
            // ccc holds group fonts, ccc1 title fonts, ccc2 group alignment, ccc3 themes and ccc4
            // title alignment.
            var ccc = new List<SelectListItem>(new SelectList(""));
            var ccc1 = new List<SelectListItem>(new SelectList(""));
            var ccc2 = new List<SelectListItem>(new SelectList(""));
            var ccc3 = new List<SelectListItem>(new SelectList(""));
            var ccc4 = new List<SelectListItem>(new SelectList(""));
            // These modern-menu options start empty and are replaced only when the config table
            // has rows.
            ViewBag.ModernMenuFontOptions = CriarListaVazia();
            ViewBag.ModernMenuGroupAlignOptions = CriarListaAlinhamentoMenuModerno("");
            // A blank first entry lets the font and theme dropdowns show no choice.
            ccc.Insert(0, new SelectListItem()
            {
                Value = "",
                Text = ""
            });
            ccc1.Insert(0, new SelectListItem()
            {
                Value = "",
                Text = ""
            });
            ccc3.Insert(0, new SelectListItem()
            {
                Value = "",
                Text = ""
            });
            // idx is shared by both font lists, so ccc and ccc1 get the same fonts in the same
            // positions after their blank entry.
            int idx = 1;
            // Any exception while listing fonts is swallowed. The lists then keep whatever was
            // added before the failure, possibly just the blank entry.
            try
            {
                if (IsLinux())
                {
                    // The bash pipeline asks fontconfig for family names, keeps the part before
                    // the first comma of each line, and sorts them without duplicates.
                    ProcessStartInfo startInfo = new ProcessStartInfo("/bin/bash")
                    {
                        Arguments = "-c \"fc-list : family | cut -d, -f1 | sort -u\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    Process process = new Process
                    {
                        StartInfo = startInfo
                    };
                    process.Start();

                    // Output is read line by line until the stream ends, and only then does the
                    // code wait for the process to exit.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        string linePfont = process.StandardOutput.ReadLine().Trim();
                        ccc.Insert(idx, new SelectListItem()
                        {
                            Value = linePfont,
                            Text = linePfont
                        });
                        ccc1.Insert(idx, new SelectListItem()
                        {
                            Value = linePfont,
                            Text = linePfont
                        });
                        idx += 1;
                    }

                    process.WaitForExit();
                }
                else if (OperatingSystem.IsWindowsVersionAtLeast(6, 1))  // Windows 7, 10 e 11
                {
                    // Only families that offer a Bold style are listed, so families without bold
                    // never appear on Windows.
                    foreach (FontFamily fontFamily in FontFamily.Families)
                    {
                        if (fontFamily.IsStyleAvailable(FontStyle.Bold))
                        {
                            ccc.Insert(idx, new SelectListItem()
                            {
                                Value = fontFamily.Name,
                                Text = fontFamily.Name
                            });
                            ccc1.Insert(idx, new SelectListItem()
                            {
                                Value = fontFamily.Name,
                                Text = fontFamily.Name
                            });
                            idx += 1;
                        }
                    }
                }
            }
            catch
            {
            }
            // The group and title font dropdowns are built from the finished lists, whichever
            // platform branch ran.
            ViewBag.fontegrupo = new SelectList(ccc, "Value", "Text");
            ViewBag.fontetitulo = new SelectList(ccc1, "Value", "Text");
            // The group alignment list is ordered Esquerda, Direita, Centro.
            ccc2.Insert(0, new SelectListItem()
            {
                Value = "Esquerda",
                Text = "Esquerda"
            });
            ccc2.Insert(1, new SelectListItem()
            {
                Value = "Direita",
                Text = "Direita"
            });
            ccc2.Insert(2, new SelectListItem()
            {
                Value = "Centro",
                Text = "Centro"
            });
            ViewBag.aligngrupo = new SelectList(ccc2, "Value", "Text");
            // The title alignment list has the same options but puts Centro first.
            ccc4.Insert(0, new SelectListItem()
            {
                Value = "Centro",
                Text = "Centro"
            });
            ccc4.Insert(1, new SelectListItem()
            {
                Value = "Esquerda",
                Text = "Esquerda"
            });
            ccc4.Insert(2, new SelectListItem()
            {
                Value = "Direita",
                Text = "Direita"
            });
            ViewBag.alinhamento = new SelectList(ccc4, "Value", "Text");
            // Theme names are kept as one comma-separated string and split into an array below.
            var ccc5 = "generic.light,generic.dark,generic.contrast,generic.light.compact,generic.dark.compact,material.blue.light,material.blue.dark,material.teal.light,material.teal.dark,material.orange.light,material.orange.dark,material.purple.light,material.purple.dark,fluent.blue.light,fluent.blue.dark,fluent.saas.light,fluent.saas.dark";
            var ccc6 = strings.Split(ccc5, ",");
            idx = 1;
            // Each theme is inserted at position 0, which reverses the order. fluent.saas.dark
            // ends up first, generic.light last, and the blank entry added earlier comes after all
            // of them.
            for (int i = 0; i <= ccc6.Length - 1; i++)
            {
                ccc3.Insert(0, new SelectListItem()
                {
                    Value = ccc6[i],
                    Text = ccc6[i]
                });
                idx += 1;
            }
            ViewBag.themes = new SelectList(ccc3, "Value", "Text");
            var ccc7 = new List<SelectListItem>(new SelectList(""));
            // The language list holds a blank entry and three cultures. Each Value is the code and
            // each Text is the display name.
            ccc7.Insert(0, new SelectListItem()
            {
                Value = "",
                Text = ""
            });
            ccc7.Insert(1, new SelectListItem()
            {
                Value = "pt-br",
                Text = "Português"
            });
            ccc7.Insert(2, new SelectListItem()
            {
                Value = "en",
                Text = "English"
            });
            ccc7.Insert(3, new SelectListItem()
            {
                Value = "es",
                Text = "Spanish"
            });
            ViewBag.language = new SelectList(ccc7, "Value", "Text");
            // The remaining settings come from the config table through the SQLite connection from
            // fconexaoc(). If the query returns null or no rows, the whole block is skipped and
            // the dropdowns keep their defaults.
            var dt = ExecutaSQLDataTable("Select * from config", fconexaoc(), "sqlite");
            if (dt != null && dt.Rows.Count > 0)
            {
                // Image paths come from config_imagens.ini in the mpath("") folder, not from the
                // table. The "back_modulos" key is exposed as backg_modulos.
                ViewBag.logo = cread(mpath("") + "/config_imagens.ini", "logo");
                ViewBag.back_login = cread(mpath("") + "/config_imagens.ini", "back_login");
                ViewBag.icon_abas = cread(mpath("") + "/config_imagens.ini", "icon_abas");
                ViewBag.backg_modulos = cread(mpath("") + "/config_imagens.ini", "back_modulos");
                ViewBag.loading = cread(mpath("") + "/config_imagens.ini", "loading");

                // The stored family and alignment seed the modern-menu dropdowns. The family list
                // is built from ccc, the same fonts offered for group titles.
                string menuGroupFontFamily = le_config("ModernMenuGroupFontFamily", dt);
                string menuGroupTitleAlign = le_config("ModernMenuGroupTitleAlign", dt);
                ViewBag.ModernMenuFontOptions = CriarListaFontesMenuModerno(ccc, menuGroupFontFamily);
                ViewBag.ModernMenuGroupAlignOptions = CriarListaAlinhamentoMenuModerno(menuGroupTitleAlign);
                // The language choice is read from config.ini in mpath(""), not from the config
                // table, and is applied only when it is non-empty.
                var vlanguage = cread(mpath("") + "/config.ini", "language");
                if (vlanguage != "")
                {
                    var listLanguage = ViewBag.language as SelectList;
                    try
                    {
                        // The stored language is matched against the display text or the culture
                        // code. The match on Value below only runs if this lookup throws.
                        SelectListItem value = listLanguage?.Where(x => x.Text == vlanguage || x.Value == vlanguage).FirstOrDefault();
                        if (value != null)
                        {
                            value.Selected = true;
                        }
                    }
                    catch
                    {
                        try
                        {
                            SelectListItem value = listLanguage?.Where(x => x.Value == vlanguage).FirstOrDefault();
                            if (value != null)
                            {
                                value.Selected = true;
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The list is stored back so the view receives the same SelectList instance
                    // the lookup worked on.
                    ViewBag.language = listLanguage;
                }
                // Each setting is copied by name through le_config, and the value is passed to the
                // view as le_config returns it.
                ViewBag.cardcolorlogin = le_config("cardcolorlogin", dt);
                ViewBag.MenuGroupsStartOpen = le_config("MenuGroupsStartOpen", dt);
                ViewBag.cardcolor = le_config("cardcolor", dt);

                ViewBag.cancelarcolor = le_config("cancelarcolor", dt);
                ViewBag.saircolor = le_config("saircolor", dt);

                ViewBag.cardcolormodulos = le_config("cardcolormodulos", dt);
                ViewBag.cardcolormoduloscabec = le_config("cardcolormoduloscabec", dt);

                ViewBag.corletragrupo = le_config("corletragrupo", dt);
                ViewBag.corletratitulo = le_config("corletratitulo", dt);
                ViewBag.corletratitulofo = le_config("corletratitulofo", dt);

                ViewBag.fundo = le_config("fundo", dt);
                ViewBag.letra = le_config("letra", dt);

                ViewBag.letragrupo = le_config("letragrupo", dt);
                ViewBag.btransp = le_config("btransp", dt);
                ViewBag.rdbMenuBotaoAltern = le_config("rdbMenuBotaoAltern", dt);
                ViewBag.rdbMenuModern = le_config("rdbMenuModern", dt);

                ViewBag.rdbMenuArvore = le_config("rdbMenuArvore", dt);

                ViewBag.ocultar1w = le_config("ocultar1w", dt);
                ViewBag.ocultar2w = le_config("ocultar2w", dt);
                ViewBag.licenciado = le_config("licenciado", dt);
                ViewBag.licenciadoo = le_config("licenciadoo", dt);
                ViewBag.nimagem = le_config("nimagem", dt);
                ViewBag.ocultar3 = le_config("ocultar3", dt);
                ViewBag.ocultar1 = le_config("ocultar1", dt);
                ViewBag.esqueceu = le_config("esqueceu", dt);
                ViewBag.backup = le_config("backup", dt);
                ViewBag.asenha = le_config("asenha", dt);
                ViewBag.appsair = le_config("appsair", dt);
                ViewBag.appsenha = le_config("appsenha", dt);
                ViewBag.ocultarBotaoWhatsApp = le_config("ocultarBotaoWhatsApp", dt);
                ViewBag.vload = le_config("vload", dt);
                ViewBag.alignCenter = le_config("alignCenter", dt);
                ViewBag.alignright = le_config("alignright", dt);
                ViewBag.alignLeft = le_config("alignLeft", dt);
                ViewBag.xgrupo = le_config("xgrupo", dt);
                ViewBag.boldgrupo = le_config("boldgrupo", dt);
                ViewBag.italicgrupo = le_config("italicgrupo", dt);
                ViewBag.underlinegrupo = le_config("underlinegrupo", dt);
                ViewBag.boldtitulo = le_config("boldtitulo", dt);
                ViewBag.italictitulo = le_config("italictitulo", dt);
                ViewBag.underlinetitulo = le_config("underlinetitulo", dt);
                ViewBag.esquerda = le_config("esquerda", dt);
                ViewBag.wlogo = le_config("wlogo", dt);
                ViewBag.hlogo = le_config("hlogo", dt);
                ViewBag.title = le_config("title", dt);
                ViewBag.biweb = le_config("biweb", dt);
                ViewBag.txtlabellogin = le_config("txtlabellogin", dt);
                ViewBag.txtlabelsenha = le_config("txtlabelsenha", dt);
                ViewBag.loadingname = le_config("loadingname", dt);
                ViewBag.loadingsave = le_config("loadingsave", dt);
                ViewBag.loadingtransp = le_config("loadingtransp", dt);
                ViewBag.url1 = le_config("url1", dt);
                ViewBag.url2 = le_config("url2", dt);
                ViewBag.base64ImageWidth = le_config("base64ImageWidth", dt);
                ViewBag.base64ImageHeight = le_config("base64ImageHeight", dt);
                ViewBag.base64ImageDpi = le_config("base64ImageDpi", dt);
                ViewBag.nmodoa = le_config("nmodoa", dt);
                ViewBag.tamletragrupo = le_config("tamletragrupo", dt);
                ViewBag.tamletratitulo = le_config("tamletratitulo", dt);
                ViewBag.fsizen = le_config("fsizen", dt);
                ViewBag.fsize = le_config("fsize", dt);
                ViewBag.fname = le_config("fname", dt);
                ViewBag.collapse = le_config("collapse", dt);
                ViewBag.ModernMenuColumnCount = le_config("ModernMenuColumnCount", dt);
                ViewBag.ModernMenuProjectAlign = le_config("ModernMenuProjectAlign", dt);
                // ModernMenuGroupFontFamily and ModernMenuGroupTitleAlign are also exposed as
                // plain values, next to the dropdowns built from them above.
                ViewBag.ModernMenuGroupFontFamily = le_config("ModernMenuGroupFontFamily", dt);
                ViewBag.ModernMenuGroupTextColor = le_config("ModernMenuGroupTextColor", dt);
                ViewBag.ModernMenuGroupFontSize = le_config("ModernMenuGroupFontSize", dt);
                ViewBag.ModernMenuGroupTitleAlign = le_config("ModernMenuGroupTitleAlign", dt);
                ViewBag.ModernMenuCardTitleFontSize = le_config("ModernMenuCardTitleFontSize", dt);
                ViewBag.ModernMenuCardBackgroundColor = le_config("ModernMenuCardBackgroundColor", dt);
                ViewBag.ModernMenuCardTextColor = le_config("ModernMenuCardTextColor", dt);
                ViewBag.ModernMenuHideGroups = le_config("ModernMenuHideGroups", dt);
                ViewBag.ModernMenuGroupBold = le_config("ModernMenuGroupBold", dt);
                ViewBag.ModernMenuGroupItalic = le_config("ModernMenuGroupItalic", dt);
                ViewBag.ModernMenuGroupUnderline = le_config("ModernMenuGroupUnderline", dt);
                ViewBag.ModernMenuCardTitleBold = le_config("ModernMenuCardTitleBold", dt);
                ViewBag.ModernMenuCardTitleItalic = le_config("ModernMenuCardTitleItalic", dt);
                ViewBag.ModernMenuCardTitleUnderline = le_config("ModernMenuCardTitleUnderline", dt);
                // idfa records which of the five selection steps was running. A logged " posic=
                // 3", for example, means the failure happened while handling fontetitulo.
                int idfa = 0;
                try
                {
                    idfa = 1;
                    // Each step below follows the same pattern: read the stored value, and if it
                    // is non-empty, flag the first item with an equal Value as Selected. A value
                    // with no match leaves the list unchanged.
                    var ddla = ViewBag.fontegrupo as SelectList;
                    var fg = le_config("fontegrupo", dt);
                    if (fg != "")
                    {
                        var zz14 = ddla?.Where(x => x.Value == fg).FirstOrDefault();
                        if (zz14 != null) { zz14.Selected = true; }
                    }
                    idfa = 2;
                    var ddlb = ViewBag.aligngrupo as SelectList;
                    var ag = le_config("aligngrupo", dt);
                    if (ag != "")
                    {
                        var zz15 = ddlb?.Where(x => x.Value == ag).FirstOrDefault();
                        if (zz15 != null) { zz15.Selected = true; }
                    }
                    // Each list is written back to its ViewBag entry after its lookup.
                    ViewBag.aligngrupo = ddlb;
                    idfa = 3;
                    var ddlc = ViewBag.fontetitulo as SelectList;
                    var ft = le_config("fontetitulo", dt);
                    if (ft != "")
                    {
                        var zz16 = ddlc?.Where(x => x.Value == ft).FirstOrDefault();
                        if (zz16 != null) { zz16.Selected = true; }
                    }
                    ViewBag.fontetitulo = ddlc;
                    idfa = 4;
                    var ddld = ViewBag.alinhamento as SelectList;
                    var fa = le_config("alinhamento", dt);
                    if (fa != "")
                    {
                        var zz17 = ddld?.Where(x => x.Value == fa).FirstOrDefault();
                        if (zz17 != null) { zz17.Selected = true; }
                    }
                    ViewBag.alinhamento = ddld;
                    idfa = 5;
                    // Themes are matched on the theme name, which is both Value and Text in that
                    // list.
                    var ddle = ViewBag.themes as SelectList;
                    var ft2 = le_config("themes", dt);
                    if (ft2 != "")
                    {
                        var zz18 = ddle?.Where(x => x.Value == ft2).FirstOrDefault();
                        if (zz18 != null) { zz18.Selected = true; }
                    }
                    ViewBag.themes = ddle;
                }
                catch (Exception errea)
                {
                    // A failure is logged with the message and step number, and the page still
                    // renders with whatever was set before the failure.
                    grava_log("Erro aparencia: ", errea.Message, " posic= " + idfa);
                }
            }
            // The default view for this action is returned, and everything it needs is in ViewBag.
            return View();
        }
    }
}
