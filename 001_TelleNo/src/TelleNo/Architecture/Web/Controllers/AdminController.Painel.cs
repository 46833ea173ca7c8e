/*
 * Builds the admin panel for a signed-in user. It checks the session and a sliding ten-hour
 * lifetime kept in criadoem, and resolves login, module and company from the query, the form or
 * the context. It then fills ViewBag with branding, menu visibility, the company drop-down,
 * licence figures and a table of active users. Most values come from config.ini under mpathr() or
 * from SQLite tables read through ExecutaSQLDataTable. Only contexts with adm or criador set to
 * sim get past the permission check. Errors inside the main block are written to the response, and
 * the view still renders with whatever was set.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Data;
using Microsoft.VisualBasic;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using System.Globalization;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AdminController : BaseController
    {

        /// <summary>
        /// The action redirects before any other work when the session has no login, when a criador
        /// is not adm, or when criadoem is missing or more than ten hours old.
        /// </summary>
        [HttpGet("Admin")]
        public IActionResult Admin(string lempresa)
        {
            // ðŸ” Verificar se existe sessÃ£o ativa, caso contrÃ¡rio redirecionar para modulos_sair
            if (string.IsNullOrEmpty(Session("login")))
            {
                return RedirectToAction("modulos_sair", "modulos_sair");
            }

            // ðŸ” Verificar se o usuÃ¡rio Ã© criador e se estÃ¡ tentando acessar diretamente
            if (string.Equals(ContextManager.GetValue("criador"), "sim", StringComparison.OrdinalIgnoreCase))
            {
                // Se for criador, verificar se nÃ£o Ã© admin
                if (!string.Equals(Session("adm"), "sim", StringComparison.OrdinalIgnoreCase))
                {
                    // A criador without adm goes to Mmodulos, keeping the current ctx.
                    return RedirectToAction("Mmodulos", "Mmodulos", new { ctx = ContextManager.GetCurrentCtx() });
                }
            }

            // criadoem holds the start time in round-trip "o" format; if it is absent, the session
            // counts as lost.
            var criadoemStr = Session("criadoem");

            if (!string.IsNullOrEmpty(criadoemStr))
            {
                DateTime criadoem;

                if (DateTime.TryParseExact(
                    criadoemStr,
                    "o",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out criadoem))
                {
                    // This is a sliding window: each visit within ten hours moves criadoem to now.
                    // A visit 9 hours after the last one resets the clock, while one 11 hours
                    // after it logs out. A value that fails to parse neither expires nor renews.
                    if (DateTime.Now > criadoem.AddHours(10))
                    {
                        // Limpa os valores do ContextManager
                        ContextManager.SetValue("ctx", null);
                        ContextManager.SetValue("criadoem", null);
                        // Redireciona
                        Console.WriteLine("saiu criadoem" + criadoemStr + "//" + DateTime.Now);
                        return RedirectToAction("modulos_sair", "modulos_sair");
                    }

                    // Atualiza o valor no ContextManager com a nova data/hora
                    ContextManager.SetValue("criadoem", DateTime.Now.ToString("o"));
                }
            }
            else
            {
                // Caso nÃ£o exista o valor de "criadoem", redireciona
                return RedirectToAction("modulos_sair", "modulos_sair");
            }

            string smodulo = string.Empty;
            string loginu = "";
            string senhau = "";
            ViewBag.ctx = ContextManager.GetValue("ctx");
            // Dashboard and filter values left by earlier screens are cleared so the panel starts
            // without them, then atualizar is set.
            ContextManager.SetValue("dashboardid", "");
            ContextManager.SetValue("nn", "");
            ContextManager.SetValue("dsto", "");
            ContextManager.SetValue("atualizar", "");
            ContextManager.SetValue("dashid", "");
            ContextManager.SetValue("cusparam", "");
            ContextManager.SetValue("tfiltro", "");
            ContextManager.SetValue("tfiltro2", "");
            ContextManager.SetValue("tfiltro3", "");
            ContextManager.SetValue("tfiltro4", "");
            ContextManager.SetValue("dt1", "");
            ContextManager.SetValue("dt2", "");
            ContextManager.SetValue("pick1", "");
            ContextManager.SetValue("pick2", "");
            ContextManager.SetValue("le_conexoes", "");

            ContextManager.SetValue("atualizar", "atualizar");
            // BIWebIAdb is resolved as a sibling folder of mpathr().
            var basePath = Path.GetFullPath(Path.Combine(mpathr(), "..", "BIWebIAdb"));

            // âš ï¸ Proteï¿½ï¿½o adicional: Se por algum motivo o arquivo nï¿½o existir, tenta recuperar do backup
            var targetFile = Path.Combine(basePath, "User.db");
            var fonte = Path.Combine(basePath, "Empresas.db");

            // If User.db is missing while a non-empty Empresas.db exists, User_novo.db is moved
            // into its place. A failed move, for example when User_novo.db does not exist, is
            // ignored.
            if (!System.IO.File.Exists(targetFile) && System.IO.File.Exists(fonte) && new FileInfo(fonte).Length > 0)
            {
                try
                {
                    System.IO.File.Move(Path.Combine(basePath, "User_novo.db"), targetFile);
                }
                catch
                {
                }
            }

            ViewBag.licenc1Href = "";
            ViewBag.licenc2Href = "";
            ViewBag.A2Href = "";

            string opcao = "";

            // The company this login chose last comes from the config.ini key <login>_ultempresa.
            // An explicit lempresa argument overrides it.
            opcao = cread(mpathr() + "//config.ini", Session("login") + "_ultempresa", "", 0);

            if (!string.IsNullOrEmpty(lempresa))
                opcao = lempresa;

            // The list starts with no items, because an empty string gives SelectList nothing to
            // enumerate. The placeholder is added later.
            var selectList = new List<SelectListItem>(new SelectList(""));

            var s = snull(cread(mpathr() + "//config.ini", "loadingtransp", "", 0).Trim(), "");
            // loadingtransp is a percentage, so "80" becomes 0.8. It must parse as an int, and
            // this parse sits outside the try.
            if (s != "")
                ViewBag.transp = int.Parse(s) / 100.0;

            s = cread(mpathr() + "//config.ini", "biweb", "BI Web", 0).Trim();
            ViewBag.LabelmText = s;

            s = cread(mpathr() + "//config.ini", "tema", "", 0).Trim();
            if (s != "")
                ViewBag.tema = s;

            s = cread(mpathr() + "//config.ini", "cardcolor", "", 0).Trim();
            // cardcolor takes anything ColorConverter reads, such as a named color or #RRGGBB. For
            // example, #FF8000 sets r 255, g 128 and bx 0.
            if (s != "" && (new ColorConverter()).ConvertFromString(s) is Color cor)
            {
                ViewBag.r = cor.R;
                ViewBag.g = cor.G;
                ViewBag.bx = cor.B;
            }

            ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;
            string expirar = "";
            string ulog = "";
            string logo = "";
            string amigavel = "";
            string email = "";

            if (Information.IsDate(expirar) && DateAndTime.Now > DateTime.Parse(expirar))
            {
                respwrite("<H1>Acesso expirado!</H1>", false);
                return View();
            }

            string coneststat = cread(mpathr() + "//config.ini", "conexao32e", "conexao64e", 0);
            coneststat += mpathr() + "//estatistica.mdb";

            try
            {
                // Query values come first. When they are blank, form fields fill them (modulo,
                // then hmodulo), then the context. A login still empty after all of that ends at
                // modulos_sair.
                smodulo = Request.Query["modulo"].ToString();
                senhau = Request.Query["senha"].ToString();
                loginu = Request.Query["login"].ToString();

                if (lempresa == null || lempresa.Trim() == "")
                {
                    lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                }

                // A chosen company is remembered in config.ini for the next visit, and the cached
                // dtdados is cleared.
                if (!string.IsNullOrEmpty(lempresa))
                {
                    ContextManager.SetValue("dtdados", null);
                    cwrite(mpathr() + "/config.ini", ContextManager.GetValue("login") + "_ultempresa", lempresa, "");
                }

                if (Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
                {
                    if (smodulo == "")
                        smodulo = Request.Form["modulo"].ToString();
                    if (smodulo.Trim() == "")
                        smodulo = Request.Form["hmodulo"].ToString();
                    if (senhau.Trim() == "")
                        senhau = Request.Form["senha"].ToString();
                    if (loginu.Trim() == "")
                        loginu = Request.Form["login"].ToString();
                }

                if (senhau.Trim() == "")
                    senhau = ContextManager.GetValue("senha") ?? string.Empty;

                EnsureGruposDb();

                ContextManager.SetValue("mlog", cread(mpathr() + "/config.ini", "mlog", "", 0).Trim());
                ContextManager.SetValue("elog", cread(mpathr() + "/config.ini", "elog", "", 0).Trim());

                if (ContextManager.GetValue("login") != null)
                    ContextManager.SetValue("ulog", ulog);

                if (smodulo == "")
                    smodulo = ContextManager.GetValue("modulo") ?? string.Empty;
                if (loginu.Trim() == "")
                    loginu = ContextManager.GetValue("login") ?? string.Empty;

                if (string.IsNullOrEmpty(loginu))
                {
                    return RedirectToAction("modulos_sair", "modulos_sair", new { ctx = ContextManager.GetCurrentCtx() });
                }

                // A validacao result of "-2" stops here with the licensing message.
                if (validacao() == "-2")
                {
                    respwrite("Licenciamento inválido.", false);
                    return View();
                }

                // The user's record is read when User.db exists one level above the current
                // directory. expirar, ulog, logo, amigavel and email come from the first row;
                // amigavel and email pass through decifrar with an empty key.
                if (System.IO.File.Exists(Directory.GetCurrentDirectory() + "/../BIWebIAdb/User.db"))
                {
                    string scoru = "Select * from usuarios where usuario='" + loginu.Replace("'", "''") + "'";
                    DataTable drl;
                    drl = ExecutaSQLDataTable(scoru, fconexaou(), fconexaoutp(), "", "", 0, null, "", false);

                    if (drl != null)
                    {
                        if (drl.Rows.Count > 0)
                        {
                            expirar = snull(drl.Rows[0]["expirar"], "");

                            ulog = snull(drl.Rows[0]["ulog"], "");

                            logo = snull(drl.Rows[0]["logo"], "");

                            amigavel = decifrar(snull(drl.Rows[0]["amigavel"], ""), false, false, "");

                            email = decifrar(snull(drl.Rows[0]["email"], ""), false, false, "");
                        }
                    }
                }

                // The current ctx is registered as an active user before the panel is built.
                RegistrarUsuarioAtivoAtual(Convert.ToString(ViewBag.ctx));

                // Users other than adm, master or multi lose the configuration, companies and
                // profiles entries. gerVisible is also hidden for them unless they are criador or
                // adm.
                if (Session("login") != "adm" && Session("login") != "master" && Session("multi") != "true")
                {
                    ViewBag.mconfiguracoesVisible = false;
                    ViewBag.mempresasVisible = false;
                    ViewBag.mperfis = false;

                    if (Session("criador") != "sim" && Session("adm") != "sim" && Session("login") != "master")
                    {
                        ViewBag.gerVisible = false;
                    }
                }

                selectList.Insert(0, new SelectListItem { Value = "Selecione uma empresa", Text = "Selecione uma empresa" });

                // A stored logo such as ./img/u.png becomes ~/img/u.png and is used if
                // ArquivoDoSiteExiste finds it; otherwise the default image is used. Either is
                // shown at 45x45.
                string s2 = logo.Replace("./", "~/");
                if (ArquivoDoSiteExiste(s2))
                {
                    ViewBag.imgUsuarioImageUrl = s2;
                    ViewBag.imgUsuarioWidth = 45;
                    ViewBag.imgUsuarioHeight = 45;
                }
                else
                {
                    ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                    ViewBag.imgUsuarioWidth = 45;
                    ViewBag.imgUsuarioHeight = 45;
                }

                ContextManager.SetValue("primav", "");
                ContextManager.SetValue("tipomodulo", "");
                ContextManager.SetValue("errocon", "");

                // This clears the entrou marker keyed by the resolved login, module and company.
                ContextManager.SetValue(loginu + "_" + smodulo + "_" + lempresa + "_entrou", "");

                // The cache key is built from the context values; for login u1, module m1 and
                // company e1 it is u1_m1_e1_cache.
                string cname = ContextManager.GetValue("login") + "_" + ContextManager.GetValue("modulo") + "_" + ContextManager.GetValue("lempresa") + "_cache";
                ContextManager.SetValue(cname, "");

                var emmaster = mpath("");

                ViewBag.Lblusuariotooltip = amigavel;

                // The tooltip keeps the full friendly name, while the label keeps 15 characters
                // plus "...". A 20-character name therefore shows its first 15; an empty name
                // falls back to the login.
                if (amigavel.Length > 15)
                {
                    amigavel = amigavel.Substring(0, 15) + "...";
                }

                ViewBag.LblusuarioText = amigavel;

                if (ViewBag.LblusuarioText == "")
                {
                    ViewBag.LblusuarioText = ContextManager.GetValue("login");
                }

                // For adm or master contexts, this checks that all five mail settings (server,
                // port, subject, login, password) are filled and that the user record has an
                // email.
                if (ContextManager.GetValue("login") == "adm" | ContextManager.GetValue("login") == "master")
                {
                    string eservidor = decifrar(cread(mpathr() + "/config.ini", "eservidor", "", 0), false, false, "");
                    string eporta = cread(mpathr() + "/config.ini", "eporta", "", 0);
                    string eassunto = cread(mpathr() + "/config.ini", "eassunto", "", 0);

                    bool valores1 = true;
                    var email1 = decifrar(Strings.Trim(cread(mpathr() + "/config.ini", "elogin", "", 0)), false, false, "");
                    var emailsenha = decifrar(Strings.Trim(cread(mpathr() + "/config.ini", "esenha", "", 0)), false, false, "");

                    if (string.IsNullOrEmpty(Strings.Trim(email1)) || string.IsNullOrEmpty(Strings.Trim(emailsenha))
                        || string.IsNullOrEmpty(Strings.Trim(eservidor)) || string.IsNullOrEmpty(Strings.Trim(eporta)) || string.IsNullOrEmpty(Strings.Trim(eassunto)))
                    {
                        valores1 = false;
                    }

                    bool valores2 = true;
                    if (string.IsNullOrEmpty(email))
                    {
                        valores2 = false;
                    }

                    if (valores1 == false || valores2 == false)
                    {
                        // The reminder is built only when loginu, which can come from the query or
                        // form, is neither adm nor master, even though the context login is one of
                        // them.
                        if (loginu != "adm" && loginu != "master")
                        {
                            string msg = "Alerta:";

                            msg = msg + "<BR>Atenção, agora o MyBI esta mais seguro. Ao digitar o login ou senha incorretos 3X, o sistema automaticamente bloqueará o acesso do usuário. Para recuperar os dados de acesso, será necessário que";
                            msg = msg + " As configurações de envio de email, e também o email dos usuários que deseja recuperar a senha, estejam preenchidos.";
                            if (valores1 == false)
                            {
                                msg = msg + "<BR>Acesse agora o menu Configurações >> Email, faça o preenchimento dessa tela, e garanta o envio de emails para alertas e recuperação de conta em caso de usuários/senha incorretos.";
                            }

                            if (valores2 == false)
                            {
                                msg = msg + "<BR>Acesse agora o menu Meu Perfil e faça o preenchimento do email para recuperação de senha do usuário ADM.";
                            }

                            ViewBag.MensagemNotificacao = BaseController.msg(msg, "alerta2");
                        }
                    }
                }

                // Only contexts with adm or criador set to sim go past this point; all others go
                // to modulos_sair with the current ctx.
                if (ContextManager.GetValue("adm") != "sim" && ContextManager.GetValue("criador") != "sim")
                {
                    // Verificar se o usuĂĄrio foi redirecionado para esta tela devido a login simultĂąneo
                    ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                    return RedirectToAction("modulos_sair", "modulos_sair", new { ctx = ContextManager.GetCurrentCtx() });
                }

                // reademps gives a comma list of companies. A user without the empresas, multi,
                // adm or master rights who has a company in context sees only that company.
                string maxempresas = reademps();

                if (ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("login") != "master")
                {
                    maxempresas = ContextManager.GetValue("lempresa") ?? string.Empty;
                    opcao = maxempresas;
                }

                if (maxempresas == "")
                {
                    opcao = "";
                }

                // Names are sorted and blank entries dropped after the placeholder. For example,
                // "beta,alfa,,gama" yields the placeholder, then alfa, beta and gama.
                string[] aempresas = maxempresas.Split(',');
                Array.Sort(aempresas);

                for (int i = 0; i < aempresas.Length; i++)
                {
                    if (aempresas[i].Trim() != "")
                        selectList.Insert(selectList.Count(), new SelectListItem { Value = aempresas[i].Trim(), Text = aempresas[i].Trim() });
                }

                ViewBag.ddlNomeEmpresa = new SelectList(selectList, "Value", "Text");

                // SE TEM EMPRESAS, E O USUARIO NAO TEM OPCOES, BUSCA A PRIMEIRA EMPRESA

                if (lempresa != "" && ContextManager.GetValue("empresas") != "sim")
                {
                    // With a fixed company and no empresas right, the drop-down is locked for
                    // users other than adm, master or multi.
                    if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master")
                    {
                        ViewBag.ddlNomeEmpresaEnabled = false;
                    }
                }
                else if (selectList.Count > 0 && opcao == "" && lempresa != "Selecione uma empresa")
                {
                    // When no company was given and nothing was remembered, the first item, which
                    // is the placeholder, is marked selected.
                    var emplist = ViewBag.ddlNomeEmpresa as SelectList;
                    var selectedItem = (emplist != null ? emplist.First() : null);
                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }
                    ViewBag.ddlNomeEmpresa = emplist;
                    ContextManager.SetValue("lempresa", lempresa);
                }

                // A remembered or passed company gets selected, but a non-empty lempresa that
                // differs makes the context company win. Example: remembered beta with context
                // alfa gives lempresa alfa, and alfa is selected. The list is rebuilt with that
                // value, and opcao is cleared afterwards.
                if (opcao != "")
                {
                    if (lempresa != opcao && lempresa != "")
                    {
                        opcao = ContextManager.GetValue("lempresa") ?? string.Empty;
                    }

                    lempresa = opcao;

                    var emplist = ViewBag.ddlNomeEmpresa as SelectList;

                    var selectedItem = (emplist != null ? emplist.Where(x => x.Value == lempresa).FirstOrDefault() : null);

                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }

                    ViewBag.ddlNomeEmpresa = new SelectList(selectList, "Value", "Text", selectedItem?.Value);
                    ContextManager.SetValue("lempresa", opcao);

                    opcao = "";
                }
                else if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa")
                {
                    var emplist = ViewBag.ddlNomeEmpresa as SelectList;

                    var selectedItem = (emplist != null ? emplist.Where(x => x.Value == lempresa).FirstOrDefault() : null);

                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }

                    ViewBag.ddlNomeEmpresa = new SelectList(selectList, "Value", "Text", selectedItem?.Value);
                }

                // With no company at all, the placeholder text is stored in the context; later
                // steps compare against it.
                if (lempresa == "")
                {
                    lempresa = "Selecione uma empresa";
                    ContextManager.SetValue("lempresa", lempresa);
                }

                // On Linux, permissions are checked recursively only for a company folder that
                // resolves inside mpathr() and exists. A name like ../x fails the ordinal prefix
                // test.
                if (IsLinux() && !string.IsNullOrWhiteSpace(lempresa) && !string.Equals(lempresa, "Selecione uma empresa", StringComparison.OrdinalIgnoreCase))
                {
                    string pathbase = Path.GetFullPath(mpathr()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string pathemp = Path.GetFullPath(Path.Combine(pathbase, lempresa));

                    if (pathemp.StartsWith(pathbase, StringComparison.Ordinal) && Directory.Exists(pathemp))
                    {
                        verifica_permissoes_linux_recursivo(pathemp);
                    }
                }

                ViewBag.mfavVisible = true;

                // TableData holds ListaEmpresa's result for the resolved company and login.
                ViewBag.TableData = ListaEmpresa(lempresa, loginu);

                // The licence panel appears only when licenciamento_<cnpj>.dll exists. The file is
                // opened as a SQLite database with Version=3, and the latest row by data is used.
                if (System.IO.File.Exists(mpathr() + "@/licenciamento_" + ContextManager.GetValue("cnpj") + ".dll"))
                {
                    ViewBag.licencVisible = true;
                    string strconn = Strings.Trim(cread(mpathr() + "/config.ini", "conexao32", conexao64(0), 0)) + mpathr() + "@/licenciamento_" + ContextManager.GetValue("cnpj") + ".dll;Version=3;";
                    string sql = "SELECT * FROM licenca order by data desc";
                    string diversosservidores = "";

                    DataTable drl;

                    drl = ExecutaSQLDataTable(sql, strconn, "sqlite", "", "", 0, null, "", false);

                    if (drl != null)
                    {
                        if (drl.Rows.Count > 0)
                        {
                            DateTime? proxvencto = proximoreal(drl.Rows[0]["data_contrato"].ToString());

                            // A numeric data_contrato in YYYYMMDD form is shown as DD/MM/YYYY, so
                            // 12345678 becomes 78/56/1234. A non-numeric value sets licenciados to
                            // 0.
                            string dtt = drl.Rows[0]["data_contrato"].ToString();

                            if (Information.IsNumeric(dtt))
                            {
                                if (dtt != null)
                                {
                                    dtt = dtt.Substring(6, 2) + "/" + dtt.Substring(4, 2) + "/" + dtt.Substring(0, 4);
                                }

                                ViewBag.dtvctoForeColor = Color.Black;
                                ViewBag.statusForeColor = Color.Black;
                                ViewBag.dtcontratoText = "Data contrato: " + dtt;
                                ViewBag.dtvctoText = "Próximo vencimento: " + proxvencto;

                                // TimeSpan.Days truncates toward zero. When the due date has
                                // passed, the text counts down from three: 1.5 days overdue gives
                                // Days -1, so 3 - 1 = 2 dias. When not yet due, 0 whole days means
                                // due today and 1 to 3 days means due soon.
                                if (proxvencto < DateAndTime.Now)
                                {
                                    ViewBag.dtvctoForeColor = Color.Red;
                                    ViewBag.statusForeColor = Color.Red;
                                    ViewBag.statusText = "Atenção: você tem valores vencidos!<br>em " + (3 -
                                        Math.Abs((proxvencto!.Value - DateAndTime.Now).Days)).ToString() + " dias você perderá o acesso!";
                                }
                                else
                                {
                                    if (Math.Abs((proxvencto!.Value - DateAndTime.Now).Days) == 0)
                                    {
                                        ViewBag.statusText = "Atenção: Fatura fechada, vencimento HOJE!<br>Baixe seu boleto:___";
                                        ViewBag.statusForeColor = Color.Blue;
                                    }
                                    else if (Math.Abs((proxvencto!.Value - DateAndTime.Now).Days) <= 3)
                                    {
                                        ViewBag.statusText = "Atenção: Fatura fechada, vencimento próximo!<br>Baixe seu boleto:___";
                                        ViewBag.statusForeColor = Color.Blue;
                                    }
                                    else if (Math.Abs((proxvencto!.Value - DateAndTime.Now).Days) > 3)
                                    {
                                        ViewBag.dtvctoForeColor = Color.Red;
                                        ViewBag.statusForeColor = Color.Red;
                                        ViewBag.statusText = "Atenção: Sistema vencido, verifique suas pendências financeiras e restaure seu acesso!";
                                    }
                                }

                                // licenciados keeps the licensed quantity for the
                                // remaining-licence check below.
                                ViewBag.Label2Text = "Usuários licenciados: " + drl?.Rows[0]["qtd"];
                                ContextManager.SetValue("licenciados", drl?.Rows[0]["qtd"].ToString() ?? string.Empty);
                            }
                            else
                            {
                                ViewBag.Label2Text = "Usuários licenciados: " + 0;
                                ContextManager.SetValue("licenciados", "0");
                            }

                            diversosservidores = drl?.Rows[0]["diversosservidores"].ToString();
                        }
                    }

                    // Active licence users are those without data_exclusao. Their count replaces
                    // the "0" set just before; a null result stores an empty string.
                    sql = "SELECT count(*) FROM licenca_usuarios where data_exclusao='' or data_exclusao is null";
                    drl = ExecutaSQLDataTable(sql, strconn, "sqlite", "", "", 0, null, "", false);

                    if (drl != null)
                    {
                        if (drl.Rows.Count > 0)
                        {
                            ContextManager.SetValue("ativos", "0");
                        }
                    }

                    ViewBag.Label3Text = "Usuários ativos: " + drl?.Rows[0][0];
                    ContextManager.SetValue("ativos", drl?.Rows[0][0].ToString() ?? string.Empty);

                    // Licence users with no servidor are given the current gname, unless
                    // diversosservidores is true, in which case their count is shown as inactive.
                    sql = "SELECT count(*) FROM licenca_usuarios where servidor='' or servidor is null";
                    drl = ExecutaSQLDataTable(sql, strconn, "sqlite", "", "", 0, null, "", false);

                    if (drl != null)
                    {
                        if (drl.Rows.Count > 0)
                        {
                            if (diversosservidores != "true")
                            {
                                sql = "update licenca_usuarios set servidor='" + (ContextManager.GetValue("gname") ?? "").Replace("'", "''") + "' where servidor='' or servidor is null";
                                rodascalar(sql, strconn, "sqlite");
                            }
                            else
                            {
                                ViewBag.Label3Text = ViewBag.Label3Text + "<BR>Usuários inativos: " + drl.Rows[0][0];
                            }
                        }
                    }

                    // Remaining = licenciados - ativos. A positive value shows Restam N in blue;
                    // zero, or a ratio of 0.2 or less, switches to the red warning. For example,
                    // 10 and 7 gives Restam 3, while 10 and 8 gives 2 and a ratio of 0.2, so red.
                    if (Information.IsNumeric(ContextManager.GetValue("ativos")))
                    {
                        if (Information.IsNumeric(ContextManager.GetValue("licenciados")))
                        {
                            string licenciados = ContextManager.GetValue("Licenciados");
                            string ativos = ContextManager.GetValue("ativos");

                            if (licenciados != null && ativos != null)
                            {
                                int totalAtivos = (int.Parse(licenciados) - int.Parse(ativos));

                                if (totalAtivos > 0)
                                {
                                    ViewBag.Label4Text = "Restam " + (totalAtivos).ToString() + " licenciamentos.";
                                    ViewBag.Label4ForeColor = Color.Blue;
                                }
                                if (totalAtivos == 0 || totalAtivos / double.Parse(ContextManager.GetValue("licenciados") ?? string.Empty) <= 0.2)
                                {
                                    ViewBag.Label4Text = "Você necessita licenciar novos usuários! Clique aqui.";
                                    ViewBag.Label4ForeColor = Color.Red;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A non-numeric ativos hides the licence panel.
                        ViewBag.licencVisible = false;
                    }
                }
                else
                {
                    ViewBag.licencVisible = false;
                }

                estat_projetos();

                var cn = "";

                if (ContextManager.GetValue("lempresa") != "Selecione uma empresa")
                {
                    // The filter matches a company stored either as plain text or as Cifra with an
                    // empty key. The placeholder leaves the query unfiltered.
                    cn = " where (empresa='" + (ContextManager.GetValue("lempresa") ?? "").Replace("'", "''") + "' or empresa='" + Cifra(ContextManager.GetValue("lempresa") ?? "", "") + "')";
                }

                // qtdusuarios from the first matching empresas row is shown only when both
                // databases exist and the value is numeric.
                if (System.IO.File.Exists(Directory.GetCurrentDirectory() + "/../BIWebIAdb/Aplicativos.db") && System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Empresas.db"))
                {
                    var sscript001 = "Select * from empresas " + cn;

                    var drl = ExecutaSQLDataTable(sscript001, fconexaoemp(), "sqlite", "", "", 0, null, "", false);

                    if (drl != null)
                    {
                        if (drl.Rows.Count > 0)
                        {
                            var sqtdusuarios001 = snull(drl.Rows[0]["qtdusuarios"], "");

                            if (Information.IsNumeric(sqtdusuarios001))
                            {
                                ViewBag.qtdusuariosText = "Qtd usuários licenciados:  " + sqtdusuarios001.Trim();

                                ViewBag.qtdusuariosVisible = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the block above is written out and the method continues, so the
                // view renders with the ViewBag values set so far.
                respwrite("Erro ao abrir: " + ex.Message, false);
            }

            // The last write time of BIWebIA.dll is shown as the current version.
            if (System.IO.File.Exists(mpathr() + "/BIWebIA.dll"))
            {
                var arq = new FileInfo(mpathr() + "/BIWebIA.dll");
                ViewBag.lmsgboxText = "Versão atual: " + Convert.ToDateTime(arq.LastWriteTime);
            }

            // emp is the company filter for the active-user table; the placeholder means no
            // filter.
            var emp = lempresa;
            if (emp == "Selecione uma empresa")
            {
                emp = "";
            }

            DataTable dt3 = new DataTable();
            dt3.Columns.Add("Usuário");
            dt3.Columns.Add("Empresa");
            dt3.Columns.Add("Módulo");
            dt3.Columns.Add("Logado desde");

            // UsersLogged is copied once, so both passes below read the same snapshot.
            var runtimeUsers = UsersLogged.ToList();
            DataTable activeUsersDb = null;

            try
            {
                // The ativos table in the statistics database is the main source. A query failure
                // is logged and leaves activeUsersDb null, which selects the in-memory fallback.
                string whereActive = string.IsNullOrWhiteSpace(emp)
                    ? ""
                    : " where empresa='" + emp.Replace("'", "''") + "'";

                activeUsersDb = ExecutaSQLDataTable(
                    "select login, empresa, ip from ativos" + whereActive,
                    fconexaestat(),
                    "sqlite",
                    "", "", 0, null, "", false);
            }
            catch (Exception ex)
            {
                grava_log("Erro ao listar usuários ativos", ex.Message, "", 0);
            }

            if (activeUsersDb != null && activeUsersDb.Rows.Count > 0)
            {
                foreach (DataRow r in activeUsersDb.Rows)
                {
                    string nome = snull(r["login"], "");
                    string empresaAtiva = snull(r["empresa"], "");

                    if (string.IsNullOrWhiteSpace(nome)) continue;

                    // The module comes from the in-memory user with the same name and company,
                    // ignoring case, or is blank when none matches. The Logado desde column gets
                    // the stored ip.
                    BaseController.Userr match = runtimeUsers.FirstOrDefault(u =>
                        string.Equals(snull(u.name, ""), nome, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(snull(u.empresa, ""), empresaAtiva, StringComparison.OrdinalIgnoreCase));

                    DataRow row = dt3.NewRow();
                    row["Usuário"] = nome;
                    row["Empresa"] = empresaAtiva;
                    row["Módulo"] = match?.modulo ?? "";
                    row["Logado desde"] = snull(r["ip"], "");
                    dt3.Rows.Add(row);
                }
            }
            else
            {
                // fallback para o dicionßrio em memˇria, caso a tabela ativos nÒo exista/na tenha dados
                foreach (var u in runtimeUsers)
                {
                    // In the fallback, in-memory users with a name are listed, filtered by emp
                    // ignoring case when a company is chosen.
                    if (string.IsNullOrWhiteSpace(snull(u.name, ""))) continue;
                    if (!string.IsNullOrWhiteSpace(emp) &&
                        !string.Equals(snull(u.empresa, ""), emp, StringComparison.OrdinalIgnoreCase)) continue;

                    DataRow row = dt3.NewRow();

                    row["Usuário"] = u.name;
                    row["Empresa"] = u.empresa;
                    row["Módulo"] = u.modulo;
                    row["Logado desde"] = u.logado;

                    dt3.Rows.Add(row);
                }
            }

            // The columns are untyped strings, so Logado desde sorts as text, descending, then by
            // user ascending. ToTable copies the rows out in that order.
            dt3.DefaultView.Sort = "Logado desde DESC, Usuário ASC";
            dt3 = dt3.DefaultView.ToTable();

            // The row count feeds lmsgboxTotal, and the sorted table is passed to the view as
            // TableDatau.
            ViewBag.lmsgboxTotal = dt3.Rows.Count.ToString();
            ViewBag.TableDatau = dt3;

            return View();
        }
    }
}
