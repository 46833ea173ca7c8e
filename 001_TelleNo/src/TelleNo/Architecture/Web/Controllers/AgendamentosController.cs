/*
 * Builds the scheduling list page. Listar works out the company, module, password and login from
 * the query string, then the posted form, then the session context. It sets menu, colour and
 * permission flags from config.ini and per-user settings, and fills a company dropdown. It then
 * hands the chosen company to ListagemAgendamentos, which turns two kinds of Hangfire recurring
 * jobs into table rows. For alert jobs, BuscarDadosAlerta adds data from an SQLite Alertas table.
 * The session keys "lempresa", "login", "multi" and "empresas" are shared along this path. The
 * sentinel text "Selecione uma empresa" stands for no chosen company and lists jobs of every
 * company.
 */
using BIWebIA;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public class AgendamentosController : BaseController
    {

        /// <summary>
        /// Renders the page or redirects to modulos_sair. The lempresa argument, when given, takes
        /// priority over the stored choices.
        /// </summary>
        public IActionResult Listar(string lempresa)
        {
            string modulo = string.Empty;
            string icone = "SystemImages/favicon.ico";
            string lconexao = "";
            string lresp4 = "";
            string vssenha = "";

            // A chosen company clears the cached "dtdados" entry and is saved in config.ini under
            // "<login>_ultempresa". A later visit without the argument can then restore it through
            // bempresa.
            if (!string.IsNullOrEmpty(lempresa))
            {
                ContextManager.SetValue("dtdados", null);
                ContextManager.SetValue("lempresa", lempresa);
                cwrite($"{mpathr()}/config.ini", $"{ContextManager.GetValue("login")}_ultempresa", lempresa, "");
            }
            ContextManager.SetValue("errocon", ""); ContextManager.SetValue("nn", ""); ContextManager.SetValue("dsto", "");
            // bempresa holds the last company saved for this login, and equals lempresa when one
            // was just passed. It is blanked at the end of the selection logic.
            string bempresa = cread($"{mpathr()}//config.ini", $"{ContextManager.GetValue("login")}_ultempresa", "", 0);
            List<SelectListItem> itemsEmpresa = new SelectList("").ToList();

            // loadingtransp is a percentage, so "40" gives 0.4. A non-numeric value makes
            // int.Parse throw.
            string gloader = cread($"{mpathr()}//config.ini", "loadingtransp", "", 0).Trim();
            if (gloader != "")
            { 
                ViewBag.transp = int.Parse(gloader) / 100.0; 
            }
            gloader = cread($"{mpathr()}//config.ini", "biweb", "BI Web", 0).Trim();
            ViewBag.LabelmText = gloader;

            gloader = cread($"{mpathr()}//config.ini", "cardcolor", "", 0).Trim();
            if (gloader != "")
            {
                // Converte a cor configurada para R.G.B
                System.Drawing.ColorConverter converter = new System.Drawing.ColorConverter();           
                // ColorConverter accepts colour names or hex text, so "#FF8000" yields r=255,
                // g=128 and bx=0. The blue part goes into ViewBag.bx, not b.
                object? colorObj = converter.ConvertFromString(gloader);

                if (colorObj != null)
                {
                    System.Drawing.Color cor = (System.Drawing.Color)colorObj;
                    ViewBag.r = cor.R;
                    ViewBag.g = cor.G;
                    ViewBag.bx = cor.B;
                }
            }

            // These are the default menu visibilities. The settings and companies menus are hidden
            // further down for ordinary users.
            ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;

            lconexao = cread($"{mpathr()}//config.ini", "conexao32e", "conexao64e", 0);
            lconexao = $"{lconexao}{mpathr()}//estatistica.mdb";

            if (string.Format("{0}://{1}", Request.Scheme, Request.Host).IndexOf("62102") + 1 > 0)
            {
                ViewBag.licenc1Href = "licenciamento"; ViewBag.licenc2Href = "licenciamento";
                ViewBag.A2Href = "Historico";                
            }

            // Query string values come first. The form below only fills the ones that are still
            // blank.
            modulo = Request.Query["modulo"].ToString();
            vssenha = Request.Query["senha"].ToString(); 
            lresp4 = Request.Query["login"].ToString(); 
            ViewBag.s = Request.Query["s"].ToString(); 
         
            /// Se vier por sessão
            //// Verifica se a requisição tem formulário
            if (Request.HasFormContentType)
            {
                // The fallback order is as follows. For modulo: query, then form "modulo", then
                // form "hmodulo". For senha: query, then form "senha", then session "senha". For
                // login: query, then form "login". The session fallback for senha happens only
                // when a non-empty form was posted.
                if (Request.Form != null && Request.Form.Count() > 0)
                {
                    if (modulo == "")
                    { 
                        modulo = Request.Form["modulo"].ToString(); 
                    } 
                    if (modulo.Trim() == "")
                    { 
                        modulo = Request.Form["hmodulo"].ToString(); 
                    } 
                    if (vssenha.Trim() == "")
                    { 
                        vssenha = Request.Form["senha"].ToString(); 
                    }
                    if (vssenha.Trim() == "")
                    { 
                        vssenha = ContextManager.GetValue("senha") ?? string.Empty; 
                    }
                    if (lresp4.Trim() == "")
                    { 
                        lresp4 = Request.Form["login"].ToString(); 
                    }
                    
                }
            }
                       
            // An empty argument falls back to the session company. A given one overwrites the
            // session so later steps read it back.
            if (lempresa == null || lempresa.Trim() == "") { lempresa = ContextManager.GetValue("lempresa") ?? string.Empty; }
            else
		    { 
                ContextManager.SetValue("lempresa", lempresa); 
            }
            /// Se o módulo ainda estiver em branco, buscar o módulo da sessão
            if (string.IsNullOrEmpty(modulo )) { modulo = ContextManager.GetValue("modulo")  ?? string.Empty; }

            /// Verificar se veio usuario , senão busca da sessão
            if ( lresp4.Trim() == "") { lresp4 = ContextManager.GetValue("login")  ?? string.Empty; }

            // Without a login from query, form or session, the user is sent to modulos_sair before
            // any page data is built.
            if (string.IsNullOrEmpty(lresp4))
            {
                return RedirectToAction("modulos_sair", "modulos_sair");               
            }

            // When validacao returns "-2", the view is rendered at once with the licensing
            // message, so the dropdown, table and permission flags are left unset.
            string lresp = validacao();
            if (lresp == "-2")
            {
                respwrite("Licenciamento inválido.", false);
                return View();
            }
           
            icone = cread($"{mpathr()}\\config.ini", "icon_abas", "./SystemImages/favicon.ico", 0).Trim();
            // The non-short-circuit & evaluates all three lookups. The menus stay visible only for
            // logins adm or master, or when multi is "true".
            if ( ContextManager.GetValue("login") != "adm" &  ContextManager.GetValue("login") != "master" & ContextManager.GetValue("multi") != "true")
            { 
                ViewBag.mconfiguracoesVisible = false; 
                ViewBag.mempresasVisible = false; 
            }

            // The placeholder entry uses the sentinel text as its value, so selecting it is
            // handled like having no company.
            itemsEmpresa.Insert(0, new SelectListItem { Value = "Selecione uma empresa", Text = "Selecione uma empresa" });

            // A "./" prefix becomes "~/" before the existence check. A missing logo falls back to
            // the default image at the same 45x45 size.
            string lblogin = readu("logo", lresp4).Replace("./", "~/");
            if (ArquivoDoSiteExiste(lblogin))
            {
                ViewBag.imgUsuarioImageUrl = lblogin;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
                      
            string lmmil = mpath("");
            // The tooltip gets the full decrypted friendly name stored for this login.
            string amigavel = decifrar(readu("amigavel", lresp4), false, false, "");
            ViewBag.Lblusuariotooltip = amigavel;
            if (amigavel.Length > 15)
            {
                amigavel = amigavel.Substring(0, 15) + "...";
            }
            // When no user label was set, the session login is shown instead.
            if (string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText)))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }

            // The session "adm" entry must be "sim". Any other value, including none, sets an
            // error message and forces the user out.
            if (Session("adm") != "sim")
            {
                ViewBag.MensagemNotificacao = BaseController.msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");              
                return RedirectToAction("modulos_sair", "modulos_sair");
            } 
            
            // reademps gives a comma-separated company list. Users who are not adm, master or
            // multi, and whose "empresas" flag is not "sim", are limited to their session company,
            // which also becomes bempresa.
            var empresas = reademps();
            if (ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master")
            {
                empresas = ContextManager.GetValue("lempresa") ?? string.Empty;
                bempresa = empresas;
            }
            // Sorting happens before trimming, and blank pieces are skipped. So "B,A,,C" splits
            // into ["B","A","","C"], sorts to ["","A","B","C"], and adds A, B and C after the
            // placeholder.
            string[] arr = empresas.Split(",");
            Array.Sort(arr);
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i].Trim() != "")
                {
                    itemsEmpresa.Insert(itemsEmpresa.Count, new SelectListItem { Value = arr[i].Trim(), Text = arr[i].Trim() });
                }
            }

            ViewBag.ddlNomeEmpresa = new SelectList(itemsEmpresa, "Value", "Text");
            // The dropdown is disabled only for restricted users who already have a company and
            // whose "empresas" flag is not "sim".
            if (lempresa != "" && ContextManager.GetValue("empresas") != "sim")
            {
                if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master")
                {
                    ViewBag.ddlNomeEmpresaEnabled = false;                  
                }
            }
            else
            {
                // With no saved last company, this marks the first list item and stores the
                // current lempresa in the session.
                if (itemsEmpresa.Count > 0 && bempresa == "" && lempresa != "Selecione uma empresa")
                {
                    ((SelectList)ViewBag.ddlNomeEmpresa).FirstOrDefault().Selected = true;
                    ViewBag.ddlNomeEmpresa = ((SelectList)ViewBag.ddlNomeEmpresa);

                    ContextManager.SetValue("lempresa", lempresa);
                }
            }

            if (bempresa != "")
            {
                if (lempresa != bempresa && lempresa != "")
                {
                    bempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                }

                lempresa = bempresa;
                var selectedItem = ((SelectList)ViewBag.ddlNomeEmpresa).Where(x => x.Value == lempresa).FirstOrDefault();

                // The try/catch covers a selectedItem of null when the company is not in the list.
                // The rebuilt SelectList below applies the selected value directly.
                try { selectedItem.Selected = true; } catch { }

                 ViewBag.ddlNomeEmpresa = new SelectList(itemsEmpresa, "Value", "Text", lempresa);

                ContextManager.SetValue("lempresa", bempresa);

                bempresa = "";
            }
            else if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa")
            {                                               
                var selectedItem = ((SelectList)ViewBag.ddlNomeEmpresa).Where(x => x.Value == lempresa).FirstOrDefault();
                if (selectedItem != null)
                {
                    selectedItem.Selected = true;
                }                

                ViewBag.ddlNomeEmpresa = new SelectList(itemsEmpresa, "Value", "Text", lempresa);
            }

          // An empty company becomes the sentinel in both the local variable and the session, so
          // the listing shows every company's jobs.
          if (lempresa == "")
            {
                lempresa = "Selecione uma empresa";
                ContextManager.SetValue("lempresa", lempresa);
            }

            
            // The table is built after lempresa is final, so it matches the dropdown selection.
            ViewBag.TableData = ListagemAgendamentos(lempresa);

            ViewBag.editaru = ""; ViewBag.excluiru = "";
            ViewBag.btnExcluircliVisible = true; ViewBag.btnExcluiradmVisible = true;
            // leditaru and lexcluiru are stored encrypted. A decrypted "true" sets the flag to
            // "nao". For deletion it also hides both delete buttons.
            if (decifrar(Microsoft.VisualBasic.Strings.Trim(readu("leditaru", lresp4)), false, false, "") == "true")
            { ViewBag.editaru = "nao"; }
            if (decifrar(Microsoft.VisualBasic.Strings.Trim(readu("lexcluiru", lresp4)), false, false, "") == "true")
            {
                ViewBag.excluiru = "nao";
                ViewBag.btnExcluircliVisible = false; ViewBag.btnExcluiradmVisible = false;
            }          
            return View();
        }

        /// <summary>
        /// NonAction stops MVC from exposing this helper as an action. Listar calls it directly.
        /// </summary>
        [NonAction]
        public DataTable ListagemAgendamentos(string vempresa)
        {
            // The columns are added without a type, so each holds strings. Every row fills all
            // nine columns.
            DataTable dt = new DataTable();

            dt.Columns.Add("Id");
            dt.Columns.Add("Tipo");
            dt.Columns.Add("Projeto");
            dt.Columns.Add("Cron");
            dt.Columns.Add("Proxima Execucao");            
            dt.Columns.Add("Email");
            dt.Columns.Add("WhatsApp");
            dt.Columns.Add("UsuariosPara");
            dt.Columns.Add("Detalhes");


            // The sentinel or null falls back to the session company, which can itself be the
            // sentinel. The result goes into the empresa member that the loop below compares
            // against.
            empresa = vempresa != null && vempresa.ToString() != "Selecione uma empresa" ? vempresa :
                                                ContextManager.GetValue("lempresa");
            // The storage connection is disposed after the jobs are read. JobStorage.Current must
            // already be configured for Hangfire.
            using (var connection = JobStorage.Current.GetConnection())
            {
                // Obter todos os jobs recorrentes e filtrar manualmente pelo id que começa com "ExecuteSendGoalNotification_"
                var jobs = connection.GetRecurringJobs();
                // Only recurring jobs whose ids start with the two prefixes are listed. All others
                // are ignored.
                var filteredJobs = jobs.Where(j => j.Id.StartsWith("ExecuteSendGoalNotification_") ||
                                                   j.Id.StartsWith("ExecuteSendEmailDashboard_")

                ).ToList();

                foreach (var job in filteredJobs)
                {
                    var row = dt.NewRow();
                    row["Id"] = job.Id;
                    row["Cron"] = job.Cron ?? "";
                    // A job with no next run gets an empty cell instead of a date.
                    row["Proxima Execucao"] = job.NextExecution?.ToString("dd/MM/yyyy HH:mm") ?? "";
                    row["Email"] = "";
                    row["WhatsApp"] = "";
                    row["UsuariosPara"] = "";
                    row["Detalhes"] = "";



                    // Alert ids are split on '_'. For example,
                    // "ExecuteSendGoalNotification_ACME_Vendas_42" gives Projeto "Vendas" and
                    // alertaId "42". Index 2 requires at least three segments.
                    if (job.Id.StartsWith("ExecuteSendGoalNotification_"))
                    {
                        row["Tipo"] = "Alerta";

                        // O id é dividido por '_': prefixo, empresa, projeto, ... e o alertaId é o último elemento
                        var alertaIdParte = job.Id.Split('_');
                        string alertaId = alertaIdParte.LastOrDefault();
                        row["Projeto"] = alertaIdParte[2];
                        
                        // The row is added only when the id's company matches, or every company is
                        // being listed, and SQLite returns the alert. Otherwise the job does not
                        // appear.
                        if ((alertaIdParte[1] == empresa || empresa == "Selecione uma empresa") && !string.IsNullOrEmpty(alertaId))
                        {
                            var dadosAlerta = BuscarDadosAlerta(alertaId, empresa);
                            if (dadosAlerta != null)
                            {
                                row["Email"] = dadosAlerta.Emails ?? "";
                                row["WhatsApp"] = dadosAlerta.CampoWhats ?? "";
                                row["UsuariosPara"] = dadosAlerta.UsuariosPara ?? "";
                                // Detalhes gathers the alert's operator, active flag and WhatsApp
                                // setting into one readable cell.
                                row["Detalhes"] = $"Operador: {dadosAlerta.Operador} | Ativo: {dadosAlerta.Ativo} | WhatsApp notif.: {dadosAlerta.NotificacaoWhatsApp}";
                                dt.Rows.Add(row);
                            }
                        }
                    }
                    else if (job.Id.StartsWith("ExecuteSendEmailDashboard_"))
                    {
                        // Args: [0] = Empresa, [1] = Projeto
                        row["Tipo"] = "Email Dashboard";
                        // Dashboard jobs need at least eight arguments, with argument 0 the
                        // company and argument 1 the project. Jobs with fewer arguments are
                        // dropped.
                        System.Collections.Generic.IReadOnlyList<object> jobArgs = job.Job?.Args;
                        if (jobArgs != null && jobArgs.Count >= 8)
                        {
                            if (jobArgs[0].ToString() == empresa|| empresa == "Selecione uma empresa")
                            {
                                // The email and fixed time come from the id, not the arguments.
                                // For "ExecuteSendEmailDashboard_ACME_E_0800", the parts are
                                // ["ACME","E","0800"], so Email is "E" and Detalhes is "Horário
                                // fixo: 0800".
                                var emailArg = job.Id.Substring("ExecuteSendEmailDashboard_".Length);
                                row["Projeto"] = jobArgs[1];
                                var parts = emailArg.Split('_');
                                if (parts.Length >= 2) row["Email"] = parts[1].Trim();
                                if (parts.Length >= 3) row["Detalhes"] = $"Horário fixo: {parts[2].Trim()}";
                                
                                    dt.Rows.Add(row);
                                
                            }

                        }
                    }
                }
            }

                // The table is empty, with columns intact, when no job matches the company.
                return dt;
        }

        // Classe auxiliar para dados do SQLite
        private class DadosAlerta
        {
            public string Emails { get; set; }
            public string CampoWhats { get; set; }
            public string Operador { get; set; }
            public string Ativo { get; set; }
            public string NotificacaoWhatsApp { get; set; }
            public string NotificacaoMensagem { get; set; }
            public string UsuariosPara { get; set; }
            public string Opcoes { get; set; }
        }

        // Método para BUSCAR dados no SQLite
        private DadosAlerta BuscarDadosAlerta(string alertaId, string empresa)
        {
            try
            {
                using (var connection = new System.Data.SQLite.SQLiteConnection(fconexaoalertas()))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        //Verificar quando for Selecione uma empresa 
                        bool sEmpresa = empresa == "Selecione uma empresa" || string.IsNullOrEmpty(empresa);

                       
                        // Both queries select more columns than are read. Values are passed as
                        // parameters, not joined into the SQL text.
                        command.CommandText = sEmpresa ? @"SELECT id, ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                       Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                       IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                       IntervaloVerificacaoMinutos, Emails, Opcoes,
                       IntervaloVerificacaoFixo, CampoWhats
                FROM Alertas
                WHERE id = @Id" : @"SELECT id, ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                       Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                       IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                       IntervaloVerificacaoMinutos, Emails, Opcoes,
                       IntervaloVerificacaoFixo, CampoWhats
                FROM Alertas
                WHERE Empresa = @Empresa
                  AND id = @Id";

                        if (!sEmpresa) {
                            command.Parameters.AddWithValue("@Empresa", empresa);
                        }
                        command.Parameters.AddWithValue("@Id", alertaId);

                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // A database NULL comes back as DBNull, whose ToString gives an
                                // empty string rather than null.
                                return new DadosAlerta
                                {
                                    Emails = reader["Emails"]?.ToString(),
                                    CampoWhats = reader["CampoWhats"]?.ToString(),
                                    Operador = reader["Operador"]?.ToString(),
                                    Ativo = reader["Ativo"]?.ToString(),
                                    NotificacaoWhatsApp = reader["NotificacaoWhatsApp"]?.ToString(),
                                    NotificacaoMensagem = reader["NotificacaoMensagem"]?.ToString(),
                                    UsuariosPara = reader["UsuariosPara"]?.ToString(),
                                    Opcoes = reader["Opcoes"]?.ToString()
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only written to the console, and the method goes on to return null.
                Console.WriteLine("Erro BuscarDadosAlerta: " + ex.Message);
            }
            return null;
        }
    }
}
