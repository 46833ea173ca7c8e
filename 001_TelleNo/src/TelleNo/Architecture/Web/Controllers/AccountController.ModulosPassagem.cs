using ExcelDataReader;
using System;
using Microsoft.AspNetCore.Mvc;

using System.Web;
using System.IO;
using Microsoft.Extensions;
using System.DirectoryServices;
using Microsoft.VisualBasic;
using System.Runtime.ConstrainedExecution;
using Microsoft.VisualBasic.CompilerServices;
using System.Linq;
using Microsoft.AspNetCore.Http;
using TelleNo.Architecture.Web.Controllers;
using System.Net.Mail;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AccountController : TelleNo.Architecture.Web.Controllers.BaseController
    {

        /// <summary>
        /// The action returns one of several results. It returns the view after writing a message
        /// (no token, expired or invalid share), an EmptyResult after debug output or key
        /// generation, or a redirect to the configured urlmodulos, defaultweb or mmodulos.
        /// </summary>
        [HttpGet("modulos_passagem")]
        public IActionResult modulos_passagem()
        {
            // Locals start empty. The later `== ""` checks use that to tell whether a tv file, or
            // the token branch for lempresa, already set the value.
            string ctx, login, url, cockpit, retorno, lempresa, modulo, senha, camposIni, menu, aba, abriraba, ocultarabas, mostraraba, xdt1, xdt2;
            System.Data.DataTable dtexiste;
            string cenario;

            // A new id in "N" format (32 hex digits, no hyphens) is made on every call, so each
            // pass through this action begins a separate context. It is exposed both to the view
            // and to HttpContext.Items under "ctx".
            Guid _ctx = Guid.NewGuid();
            ctx = _ctx.ToString("N");
            ViewBag.ctx = ctx;
            HttpContext.Items["ctx"] = ctx;

            // The start time is stored in round-trip "o" format. AdminController.Admin parses
            // criadoem with that same format to run its ten-hour window.
            ContextManager.SetValue("criadoem", DateTime.Now.ToString("o"));

            cockpit = "";




            login = "";
            aba = "";
            senha = "";
            menu = "";
            camposIni = "";
            lempresa = "";
            // lempresa is read from the query first so the aplicativos lookup below can run before
            // any key is decoded. The token branch may replace it.
            lempresa = Request.Query["lempresa"].ToString();

            ocultarabas = "";
            retorno = "";
            abriraba = "";
            mostraraba = "";
            xdt1 = "";
            xdt2 = "";
            // The .AspNetCore.Session cookie is deleted on the response, and RenewSession is
            // flagged, before any value is stored for this ctx.
            Response.Cookies.Delete(".AspNetCore.Session");
            ContextManager.SetValue("RenewSession", "true");
            ContextManager.SetValue("cusparam", "");

            // This key is passed to every Cifra, decifrar and DeCifra call that builds or reads
            // chave/token lines. The tv-file branch and the login step below pass an empty key
            // instead.
            string chaveseg = "CHAVE_SEGURANCA_PLACEHOLDER";
            modulo = Request.Query["modulo"].ToString();
            ContextManager.SetValue("modulo", modulo);


            // Single quotes in modulo and lempresa are doubled before they go into the SQL text.
            // Only the first matching aplicativos row is used; its parametrosdireto column is a
            // comma list of field names handled later.
            dtexiste = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + (modulo ?? "").Replace("'", "''") + "' and empresa='" + (lempresa ?? "").Replace("'", "''") + "'", fconexaoap(), "sqlite");
            if (dtexiste != null && dtexiste.Rows.Count > 0)
            {
                camposIni = snull(dtexiste.Rows[0]["parametrosdireto"]);
                ContextManager.SetValue("parametrosdireto", camposIni);
            }


            ContextManager.SetValue("_lnav", Request.Query["abrirmenurecolhido"].ToString());
            // This branch is entered when either parameter is present, even empty. A non-empty
            // token takes priority when choosing the file: chave=3 reads tv/chave3, while
            // token=ab12 reads tv/ab12.
            if (Request.Query["chave"].Count > 0 || Request.Query["token"].Count > 0)
            {
                string caminhoArquivo = mpathr() + "/tv/chave" + Microsoft.VisualBasic.Strings.Trim(Request.Query["chave"]);
                if (!string.IsNullOrEmpty(Request.Query["token"].ToString()))
                {
                    caminhoArquivo = mpathr() + "/tv/" + Microsoft.VisualBasic.Strings.Trim(Request.Query["token"]);
                }
                ContextManager.SetValue("token", Microsoft.VisualBasic.Strings.Trim(Request.Query["token"]));

                // CaminhoDentroDe rejects names such as ../config.ini that resolve outside tv. A
                // rejected path leaves chavep empty and ends at the "Nenhum token encontrado!"
                // exit.
                string chavep = CaminhoDentroDe(mpathr() + "/tv", caminhoArquivo) ? rread(caminhoArquivo, "chave") : "";
                chavep = Microsoft.VisualBasic.Strings.Replace(chavep, "||", "+");
                string[] vlinha = chavep.Split("/*/");
                // Segments 0 to 11 are read without a length check, in the order the generator
                // writes them: login, empresa, senha, modulo, cenario, cockpit, retorno, menu,
                // escondermenu, ocultarabas, aba, abriraba.
                if (!string.IsNullOrEmpty(chavep))
                {
                    // The decoded company also replaces the local lempresa. The second aplicativos
                    // query and the lempresa fallback use this local.
                    lempresa = decifrar(vlinha[1], false, false, chaveseg);
                    ContextManager.SetValue("login", decifrar(vlinha[0], false, false, chaveseg));
                    ContextManager.SetValue("lempresa", decifrar(vlinha[1], false, false, chaveseg));
                    ContextManager.SetValue("senha", decifrar(vlinha[2], false, false, chaveseg));

                    ContextManager.SetValue("modulo", Microsoft.VisualBasic.Strings.Trim(decifrar(vlinha[3], false, false, chaveseg)));
                    ContextManager.SetValue("cenario", decifrar(vlinha[4], false, false, chaveseg));
                    ContextManager.SetValue("cockpit", decifrar(vlinha[5], false, false, chaveseg));
                    ContextManager.SetValue("retorno", decifrar(vlinha[6], false, false, chaveseg));
                    ContextManager.SetValue("menu", decifrar(vlinha[7], false, false, chaveseg));
                    ContextManager.SetValue("escondermenu", decifrar(vlinha[8], false, false, chaveseg));
                    ContextManager.SetValue("ocultarabas", decifrar(vlinha[9], false, false, chaveseg));
                    ContextManager.SetValue("aba", decifrar(vlinha[10], false, false, chaveseg));
                    ContextManager.SetValue("abriraba", decifrar(vlinha[11], false, false, chaveseg));
                    // UBound is the last index (Length - 1). A line from the generator has at
                    // least 14 segments, so indexes 12 and 13 exist, and anything from 14 on holds
                    // extra per-module fields.
                    if (Microsoft.VisualBasic.Information.UBound(vlinha, 1) >= 12)
                    {
                        ContextManager.SetValue("abrirmarcado", decifrar(vlinha[12], false, false, chaveseg));
                    }
                    if (Microsoft.VisualBasic.Information.UBound(vlinha, 1) >= 13)
                    {
                        ContextManager.SetValue("_lnav", decifrar(vlinha[13], false, false, chaveseg));
                    }

                    if (Microsoft.VisualBasic.Information.UBound(vlinha, 1) >= 14)
                    {
                        try
                        {
                            // The module's config ini path is built from the values just stored.
                            // Its camposdados entry lists the field names whose ciphered values
                            // follow index 13.
                            string camIni = mpathr() + "/" + Session("lempresa") + "\\cockpit/wincockpit/" + Session("modulo") + "\\config_" + Session("modulo") + ".ini";
                            string camposIni1 = rread1(camIni, Session("modulo"), "camposdados");
                            grava_log("camposdados", camposIni1);
                            string[] aux;
                            // fim1 counts every comma-separated camposdados entry, blank ones
                            // included. It is the offset where the parametrosdireto values begin.
                            int fim1 = 0;
                            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(camposIni1)))
                            {
                                aux = camposIni1.Split(",");
                                fim1 = aux.Length;
                                for (int n = 0; n <= aux.Length - 1; n++)
                                {
                                    if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(aux[n])))
                                    {

                                        // Example: camposdados "filial,setor" maps vlinha[14] to
                                        // filial and vlinha[15] to setor, each passed through
                                        // DeCifra with true and chaveseg.
                                        ContextManager.SetValue(Microsoft.VisualBasic.Strings.Trim(aux[n]), DeCifra(vlinha[14 + n], true, chaveseg));

                                    }
                                }
                            }

                            // modulo is reset from segment 3 so that the second aplicativos query
                            // uses the key's module and company rather than the query string's.
                            modulo = decifrar(vlinha[3], false, false, chaveseg);
                            dtexiste = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + (modulo ?? "").Replace("'", "''") + "' and empresa='" + (lempresa ?? "").Replace("'", "''") + "'", fconexaoap(), "sqlite");
                            if (dtexiste != null && dtexiste.Rows.Count > 0)
                            {
                                camposIni = snull(dtexiste.Rows[0]["parametrosdireto"]);
                                ContextManager.SetValue("parametrosdireto", camposIni);

                            }
                            string camposIni2 = camposIni;
                            grava_log("param", camposIni2, "");


                            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(camposIni2)))
                            {
                                aux = camposIni2.Split(",");
                                for (int n = 0; n <= aux.Length - 1; n++)
                                {
                                    // The parametrosdireto values come after the camposdados ones.
                                    // With fim1 = 2, the first parametrosdireto field reads
                                    // vlinha[16]. An index past the end throws and lands in the
                                    // catch.
                                    ContextManager.SetValue(Microsoft.VisualBasic.Strings.Trim(aux[n]), DeCifra(vlinha[14 + fim1 + n], true, chaveseg));
                                    grava_log("param", camposIni2, Session(Microsoft.VisualBasic.Strings.Trim(aux[n])));
                                }
                            }


                        }
                        catch (Exception ex)
                        {
                            // A failure anywhere in the extended-field block is only logged.
                            // Values set before it stay in the context, and the request continues.
                            grava_log("erro vlinha", ex.Message);

                        }

                    }

                }
                else
                {
                    // A key or token that yields no text stops here, with a message and the
                    // default view.
                    respwrite("Nenhum token encontrado!");
                    return View();
                }
            }
            else
            {
                // The implicit StringValues-to-string conversion gives null when the parameter is
                // absent, so abrirmarcado is stored only when the query carries it.
                string abrirmarcado = Request.Query["abrirmarcado"];
                if (abrirmarcado != null)
                {
                    ContextManager.SetValue("abrirmarcado", Request.Query["abrirmarcado"]);
                }
            }

            ContextManager.SetValue("retorno2", "");

            ContextManager.SetValue("debugw", Request.Query["debugw"].ToString());
            ContextManager.SetValue("debugm", Request.Query["debugm"].ToString());
            ContextManager.SetValue("debugmod", Request.Query["debugmod"].ToString());
            ContextManager.SetValue("titulo", "");
            ContextManager.SetValue("titulo", Request.Query["titulo"].ToString());

            // Spaces are turned back into "+", because a raw "+" in a query value arrives decoded
            // as a space. The hash is then used as a section name in temp/hash_compartilhar.ini.
            string campo_compartilhar = Request.Query["hash_compartilhar"].ToString().Replace(" ", "+");
            if (!string.IsNullOrEmpty(campo_compartilhar))
            {
                string ini_compartilhar = mpathr() + "/temp/hash_compartilhar.ini";
                // The share section supplies the module, company, login, retorno, expirar and
                // cockpit values, and forces menu to nao. This branch skips the query/context
                // fallback block in the else branch.
                ContextManager.SetValue("modulo", Microsoft.VisualBasic.Strings.Trim(rreadSection(ini_compartilhar, campo_compartilhar, "modulo", "")));
                ContextManager.SetValue("lempresa", rreadSection(ini_compartilhar, campo_compartilhar, "empresa", ""));
                ContextManager.SetValue("login", Microsoft.VisualBasic.Strings.Trim(rreadSection(ini_compartilhar, campo_compartilhar, "login", "")));
                ContextManager.SetValue("retorno", Microsoft.VisualBasic.Strings.Trim(rreadSection(ini_compartilhar, campo_compartilhar, "retorno", "")));
                ContextManager.SetValue("expirar", Microsoft.VisualBasic.Strings.Trim(rreadSection(ini_compartilhar, campo_compartilhar, "expirar", "")));
                ContextManager.SetValue("cockpit", Microsoft.VisualBasic.Strings.Trim(rreadSection(ini_compartilhar, campo_compartilhar, "cockpit", "")));


                ContextManager.SetValue("menu", "nao");
                ContextManager.SetValue("compartilhar", "sim");
                string expirar = ContextManager.GetValue("expirar");
                // expirar must be present and parse as a date. An empty value, a non-date or a
                // conversion error each gives "Compartilhamento inválido."; a date already past
                // gives "Link expirado.". Every one of these exits calls limpa with the hash
                // before returning the view.
                if (expirar != "")
                {
                    try
                    {
                        if (Information.IsDate(expirar))
                        {
                            DateTime xdt = Convert.ToDateTime(expirar);
                            if (DateTime.Now > xdt)
                            {
                                respwrite("<H3>Link expirado.</H3>");
                                limpa(campo_compartilhar);
                                return View();
                            }
                        }
                        else
                        {
                            respwrite("<H3>Compartilhamento inválido.</H3>");
                            limpa(campo_compartilhar);
                            return View();
                        }
                    }
                    catch (Exception)
                    {
                        respwrite("<H3>Compartilhamento inválido.</H3>");
                        limpa(campo_compartilhar);
                        return View();
                    }
                }
                else
                {
                    respwrite("<H3>Compartilhamento inválido.</H3>");
                    limpa(campo_compartilhar);
                    return View();
                }
            }
            else
            {
                string abar = "";
                // This detects a bare numeric query such as modulos_passagem?42. InStr is 1-based,
                // so Mid from post + 1 yields "42", which names the file tv/42.
                string url1 = Microsoft.AspNetCore.Http.Extensions.UriHelper.GetEncodedUrl(Request);
                int post = Microsoft.VisualBasic.Strings.InStr(url1, "?");
                if (post > 0)
                {
                    string xpost = Microsoft.VisualBasic.Strings.Mid(url1, post + 1, url1.Length);
                    if (Microsoft.VisualBasic.Information.IsNumeric(xpost))
                    {
                        abar = Microsoft.VisualBasic.Strings.Mid(url1, 1, post - 1) + ".aspx/";
                        string arq = mpathr() + "/tv/" + Microsoft.VisualBasic.Strings.Trim(xpost);
                        // A tv file sets the module, company and cockpit, plus login and senha
                        // through decifrar with an empty key. It fixes retorno to login and menu
                        // to nao, and marks tv=sim. The local copies make the fallbacks below keep
                        // these values.
                        if (System.IO.File.Exists(arq))
                        {
                            modulo = rread(arq, "modulo");
                            lempresa = rread(arq, "lempresa");
                            cockpit = rread(arq, "cockpit");
                            senha = decifrar(rread(arq, "senha"), false, false, "");
                            login = decifrar(rread(arq, "login"), false, false, "");

                            ContextManager.SetValue("modulo", modulo);
                            ContextManager.SetValue("lempresa", lempresa);
                            ContextManager.SetValue("cockpit", cockpit);

                            ContextManager.SetValue("retorno", "login");
                            ContextManager.SetValue("login", login);
                            ContextManager.SetValue("senha", senha);
                            ContextManager.SetValue("tv", "sim");
                            ContextManager.SetValue("menu", "nao");

                            cockpit = Session("cockpit");
                            retorno = "login";
                            menu = "nao";
                        }
                    }
                }


                // For menu, login, retorno, cockpit and lempresa, a local value already set wins,
                // then a non-empty query parameter, then the context. In the token path every
                // local except lempresa is empty, so a query parameter overrides the decoded key.
                if (menu == "")
                {
                    menu = !string.IsNullOrEmpty(Request.Query["menu"].ToString()) ? Request.Query["menu"].ToString() : ContextManager.GetValue("menu");
                }

                // When the fallback yields null, menu becomes nao; an empty string is kept as it
                // is.
                if (menu == null)
                {
                    menu = "nao";
                }
                if (menu != null)
                {
                    ContextManager.SetValue("menu", menu);
                }
                ContextManager.SetValue("usuariosemail", Request.Query["usuariosemail"].ToString());
                ContextManager.SetValue("subject", Request.Query["subject"].ToString());
                ContextManager.SetValue("body", Request.Query["body"].ToString());
                ContextManager.SetValue("reportpath", Request.Query["reportpath"].ToString());


                if (login == "")
                {
                    login = !string.IsNullOrEmpty(Request.Query["login"].ToString()) ? Request.Query["login"].ToString() : ContextManager.GetValue("login");
                }
                // Whichever login was chosen (query, context or tv file) is stored only after
                // passing through decifrar with an empty key.
                ContextManager.SetValue("login", decifrar(login, false, false, ""));

                ContextManager.SetValue("desk", Request.Query["desk"].ToString());

                if (retorno == "")
                {
                    retorno = !string.IsNullOrEmpty(Request.Query["retorno"].ToString()) ? Request.Query["retorno"].ToString() : ContextManager.GetValue("retorno");
                }
                ContextManager.SetValue("retorno", retorno);

                if (cockpit == "")
                {
                    cockpit = !string.IsNullOrEmpty(Request.Query["cockpit"].ToString()) ? Request.Query["cockpit"].ToString() : ContextManager.GetValue("cockpit");
                }
                // Only null becomes dashweb; an empty cockpit stays empty. This matters for the
                // dashweb check before the final redirect.
                if (cockpit == null)
                {
                    cockpit = "dashweb";
                }
                ContextManager.SetValue("cockpit", cockpit);

                if (lempresa == "")
                {
                    lempresa = !string.IsNullOrEmpty(Request.Query["lempresa"].ToString()) ? Request.Query["lempresa"].ToString() : ContextManager.GetValue("lempresa");
                }

                ContextManager.SetValue("lempresa", lempresa);
            }

            // This runs with the final company value, after every branch that can change it.
            GarantirEstruturaDashboardWeb(ContextManager.GetValue("lempresa"));

            // Each query parameter's first value is copied into TempData under its own name, so it
            // can be read on the next request.
            foreach (var item in Request.Query)
            {
                TempData[item.Key] = item.Value.FirstOrDefault();
            }

            // aba, abriraba and ocultarabas each take the query value, falling back to the
            // context, and are written back only when not null.
            aba = !string.IsNullOrEmpty(Request.Query["aba"].ToString()) ? Request.Query["aba"].ToString() : ContextManager.GetValue("aba");
            if (aba != null)
            {
                ContextManager.SetValue("aba", aba);
            }
            abriraba = !string.IsNullOrEmpty(Request.Query["abriraba"].ToString()) ? Request.Query["abriraba"].ToString() : ContextManager.GetValue("abriraba");
            if (abriraba != null)
            {
                ContextManager.SetValue("abriraba", abriraba);
            }
            ContextManager.SetValue("arquivo", Request.Query["arquivo"].ToString());
            ContextManager.SetValue("modelo", Request.Query["modelo"].ToString());
            ContextManager.SetValue("modo", Request.Query["modo"].ToString());
            ocultarabas = !string.IsNullOrEmpty(Request.Query["ocultarabas"].ToString()) ? Request.Query["ocultarabas"].ToString() : ContextManager.GetValue("ocultarabas");
            if (ocultarabas != null)
            {
                ContextManager.SetValue("ocultarabas", ocultarabas);
            }
            ContextManager.SetValue("xdt1", Request.Query["xdt1"].ToString());
            ContextManager.SetValue("xdt2", Request.Query["xdt2"].ToString());

            mostraraba = !string.IsNullOrEmpty(Request.Query["mostraraba"].ToString()) ? Request.Query["mostraraba"].ToString() : ContextManager.GetValue("mostraraba");
            ContextManager.SetValue("mostraraba", snull(mostraraba));

            ContextManager.SetValue("saida", Request.Query["saida"].ToString());

            ContextManager.SetValue("emaildestino", Request.Query["emaildestino"].ToString());
            ContextManager.SetValue("nomebanco", "");
            ContextManager.SetValue("nomebanco", Request.Query["nomebanco"].ToString());
            ContextManager.SetValue("nomeConexao", Request.Query["nomeConexao"].ToString());
            ContextManager.SetValue("abrirdireto", Request.Query["abrirdireto"].ToString());
            ContextManager.SetValue("http", "sim");

            ContextManager.SetValue("esconder", Request.Query["esconder"].ToString());
            string escondermenu = Request.Query["escondermenu"].ToString();
            ContextManager.SetValue("escondermenu", escondermenu);

            ContextManager.SetValue("zoom", Request.Query["zoom"].ToString());


            // senha follows the same query-then-context rule. It is also put into TempData,
            // replacing the copy the loop above made from the query.
            senha = !string.IsNullOrEmpty(Request.Query["senha"].ToString()) ? Request.Query["senha"].ToString() : ContextManager.GetValue("senha");
            ContextManager.SetValue("senha", senha);

            TempData["senha"] = senha;

            string hash = Request.Query["hash"].ToString();
            ContextManager.SetValue("hash", hash);
            // cenario here comes from the query only. A value decoded from a key stays under
            // "cenario", while this one goes to acenario and lcenario and is the one the key
            // generator ciphers.
            cenario = Request.Query["cenario"].ToString();
            ContextManager.SetValue("acenario", cenario);
            ContextManager.SetValue("lcenario", Request.Query["cenario"].ToString());
            ContextManager.SetValue("istxt", Request.Query["txt"].ToString());

            ContextManager.SetValue("wher", Request.Query["wher"].ToString());
            ContextManager.SetValue("wher2", Request.Query["wher2"].ToString());
            ContextManager.SetValue("wher3", Request.Query["wher3"].ToString());

            // cr=en skips copying the module's camposdados fields from the query. The path uses
            // mpath("") and the local modulo, which is the query value unless the extended-token
            // block or a tv file reassigned it.
            if (Request.Query["cr"].ToString() != "en")
            {
                string camIni = mpath("") + "/" + ContextManager.GetValue("lempresa") + "/cockpit/wincockpit/" + modulo + "/config_" + modulo + ".ini";
                string camposIni1 = rread1(camIni, modulo, "camposdados");


                if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(camposIni1)))
                {
                    string[] aux = camposIni1.Split(",");
                    for (int n = 0; n <= aux.Length - 1; n++)
                    {
                        if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(aux[n])))
                        {
                            ContextManager.SetValue(aux[n], Request.Query[aux[n]].ToString());
                        }
                    }
                }
            }

            ContextManager.SetValue("mapa", Request.Query["mapa"].ToString());
            ContextManager.SetValue("dt1", Request.Query["dt1"].ToString());
            ContextManager.SetValue("dt2", Request.Query["dt2"].ToString());
            ContextManager.SetValue("parametro", Request.Query["parametro"].ToString());
            ContextManager.SetValue("parametroav", Request.Query["parametroav"].ToString());

            // Each parametrosdireto field named by the aplicativos row is copied from the query
            // under its trimmed name; an absent parameter gives an empty string. cr=en skips this
            // copy.
            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(camposIni)))
            {
                string[] aux = camposIni.Split(",");
                for (int n = 0; n <= aux.Length - 1; n++)
                {
                    if (Request.Query["cr"].ToString() != "en")
                    {
                        string campo = Microsoft.VisualBasic.Strings.Trim(aux[n]);
                        if (!string.IsNullOrEmpty(campo))
                        {
                            ContextManager.SetValue(campo, Request.Query[campo].ToString());
                        }
                    }

                }
            }

            ValidaDados(login, 0);
            ValidaDados(senha, 0);
            ValidaDados(lempresa, 0);

            // The non-short-circuit | evaluates all three conditions. A debug session flag,
            // debug=sim or cr=en writes the HTML-encoded values and ends with an empty result
            // instead of redirecting.
            if (Session("debug") == "sim" | Request.Query["debug"].ToString() == "sim" | Request.Query["cr"].ToString() == "en")
            {
                ContextManager.SetValue("debug", "");
                respwrite("<br>Empresa= " + System.Net.WebUtility.HtmlEncode(ContextManager.GetValue("lempresa")));
                respwrite("<br>Login= " + System.Net.WebUtility.HtmlEncode(Session("login")));
                respwrite("<br>Modulo= " + System.Net.WebUtility.HtmlEncode(Session("modulo")));
                respwrite("<br>Cenario= " + System.Net.WebUtility.HtmlEncode(Session("cenario")));
                respwrite("<br>Cockpit= " + System.Net.WebUtility.HtmlEncode(Session("cockpit")));
                respwrite("<br>Retorno= " + System.Net.WebUtility.HtmlEncode(Session("retorno")));
                respwrite("<br>nomebanco= " + System.Net.WebUtility.HtmlEncode(Session("nomebanco")));
                respwrite("<br>wher= " + System.Net.WebUtility.HtmlEncode(Session("wher")));
                respwrite("<br>dt1= " + System.Net.WebUtility.HtmlEncode(Session("dt1")));
                respwrite("<br>dt2= " + System.Net.WebUtility.HtmlEncode(Session("dt2")));
                respwrite("<br>empmae= " + System.Net.WebUtility.HtmlEncode(Session("empmae")));
                respwrite("<br>menu= " + System.Net.WebUtility.HtmlEncode(menu));
                respwrite("<br>aba= " + System.Net.WebUtility.HtmlEncode(aba));
                respwrite("<br>Mostraraba= " + System.Net.WebUtility.HtmlEncode(mostraraba));
                respwrite("<br>esconder= " + System.Net.WebUtility.HtmlEncode(Request.Query["esconder"].ToString()));
                respwrite("<br>zoom= " + System.Net.WebUtility.HtmlEncode(Request.Query["zoom"].ToString()));
                return new EmptyResult();
            }
            else
            {
                // Key generation: the current values are ciphered into one line, stored under tv,
                // and the response gives the query that reads it back.
                if (Request.Query["cr"] == "gerarchave" || Request.Query["cr"] == "gerartoken")
                {
                    if (!Directory.Exists(mpathr() + "/tv"))
                    {
                        CreateDirectory1(mpathr() + "/tv");
                    }
                    Response.Clear();
                    Response.ContentType = "application/json; charset=utf-8";

                    ctx = Cifra(login, chaveseg) + "/*/" + Cifra(lempresa, chaveseg) + "/*/" + Cifra(senha, chaveseg) + "/*/" + Cifra(modulo, chaveseg) + "/*/" + Cifra(cenario, chaveseg) + "/*/" + Cifra(cockpit, chaveseg) + "/*/" + Cifra(retorno, chaveseg) + "/*/" + Cifra(menu, chaveseg) + "/*/" + Cifra(escondermenu, chaveseg) + "/*/" + Cifra(ocultarabas, chaveseg) + "/*/" + Cifra(aba, chaveseg) + "/*/" + Cifra(abriraba, chaveseg) + "/*/" + Cifra(Session("abrirmarcado"), chaveseg) + "/*/" + Cifra(Request.Query["abrirmenurecolhido"].ToString(), chaveseg);

                    // Extra segments follow. First come the trimmed camposdados values from the
                    // query, for non-blank names only; then one value for each parametrosdireto
                    // name.
                    string camIni = mpathr() + "/" + Session("lempresa") + "/cockpit/wincockpit/" + modulo + "/config_" + modulo + ".ini";
                    string camposIni1 = rread1(camIni, modulo, "camposdados");
                    if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(camposIni1)))
                    {
                        string[] aux = camposIni1.Split(",");
                        for (int n = 0; n <= aux.Length - 1; n++)
                        {
                            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(aux[n])))
                            {
                                ctx = ctx + "/*/" + Cifra(Request.Query[aux[n]].ToString().Trim(), chaveseg);
                            }
                        }
                    }

                    string camposIni2 = camposIni;
                    if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(camposIni2)))
                    {
                        string[] aux = camposIni2.Split(",");
                        for (int n = 0; n <= aux.Length - 1; n++)
                        {
                            ctx = ctx + "/*/" + Cifra(Request.Query[Microsoft.VisualBasic.Strings.Trim(aux[n])].ToString().Trim(), chaveseg);
                        }
                    }

                    // Every "+" becomes "||". The chave/token branch reverses this before
                    // splitting.
                    ctx = Microsoft.VisualBasic.Strings.Replace(ctx, "+", "||");

                    string caminhoArquivo = "";
                    string path = mpathr() + "/tv/chave";
                    int k = 0;

                    // gerarchave takes the lowest free number from 1 to 150; with chave1 and
                    // chave2 present it picks 3. If all 150 exist, k stays 0 and caminhoArquivo
                    // ends as chave150.
                    if (Request.Query["cr"] == "gerarchave")
                    {
                        for (int i = 1; i <= 150; i++)
                        {
                            caminhoArquivo = "chave" + Microsoft.VisualBasic.Strings.Trim(i.ToString());
                            if (!System.IO.File.Exists(path + Microsoft.VisualBasic.Strings.Trim(i.ToString())))
                            {
                                k = i;
                                break;
                            }
                        }

                    } else
                    {
                        
                        // gerartoken uses a random name from Path.GetRandomFileName with its dot
                        // removed, which gives an 11-character file name under tv.
                        string randomString = Path.GetRandomFileName().Replace(".", "");
                        caminhoArquivo = Microsoft.VisualBasic.Strings.Trim(randomString);
                    }

                    grava_log("arq1", mpathr() + "/tv/" + caminhoArquivo);
                    // The line is stored under the key "chave", the same key the reader passes to
                    // rread.
                    iniwrite(mpathr() + "/tv/" + caminhoArquivo, "chave", ctx, mpathr() + "/tv");

                    if (Request.Query["cr"] == "gerarchave")
                    {
                        ctx = "chamada a executar: seusite/modulos_passagem?chave=" + Microsoft.VisualBasic.Strings.Trim(k.ToString());
                    }
                    else
                    {
                        ctx = "chamada a executar: seusite/modulos_passagem?token=" + caminhoArquivo ;

                    }


                    Response.ContentType = "application/json; charset=utf-8";
                    Response.StatusCode = 200;
                    // The text is written straight to the response body with status 200. The
                    // EmptyResult keeps MVC from adding a view on top.
                    Response.WriteAsync(ctx);
                    Response.CompleteAsync();
                    return new EmptyResult();
                }
                else
                {
                    ContextManager.SetValue("iframe", Request.Query["iframe"].ToString());
                    // A non-blank urlmodulos in config.ini sends the user to that address. When
                    // naurl is true, the login, company and adm values are appended as a query
                    // string.
                    url = cread(mpath("") + "/config.ini", "urlmodulos", "");

                    if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(url)))
                    {
                        string naurl = cread(mpath("") + "/config.ini", "naurl", "");
                        string strnome = "";
                        if (Microsoft.VisualBasic.Strings.Trim(naurl) == "true")
                        {
                            strnome = "?login=" + ContextManager.GetValue("login") + "&empresa=" + Session("lempresa") + "&adm=" + ContextManager.GetValue("adm");

                        }
                        url = url + strnome;
                        return Redirect(url);
                    }
                    else
                    {

                        // Without urlmodulos, a cockpit of dashweb goes to defaultweb unless menu
                        // is sim. Every other case goes to mmodulos; both redirects carry the
                        // current ctx.
                        url = "mmodulos";

                        if (menu != "sim" && cockpit == "dashweb")
                        {
                            return RedirectToAction("defaultweb", "defaultweb", new RotaContexto<string>(ContextManager.GetCurrentCtx()));
                        }

                    }

                    return RedirectToAction("mmodulos", "mmodulos", new RotaContexto<string>(ContextManager.GetCurrentCtx()));

                }
            }
        }

        /// <summary>
        /// Both paths are resolved, and the target must start with the folder plus a trailing
        /// separator, compared ignoring case; the separator stops a sibling such as tv2 from
        /// matching tv. Example: folder /app/tv and path /app/tv/../config.ini resolve to /app/tv/
        /// and /app/config.ini, so the result is false. Any exception from GetFullPath gives false.
        /// </summary>
        private static bool CaminhoDentroDe(string pasta, string caminho)
        {
            try
            {
                string baseFull = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(caminho);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }

}
