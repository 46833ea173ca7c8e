/*
 * Serves a page that shows log text files as HTML, and an endpoint that sends an error trace to an
 * AI analysis action. The query value arq picks the mode: log_install.log or converter shows a
 * single file, and any other value shows the error log, the current user's log and the general log
 * together. Each file is read line by line and joined with br tags, and the text reaches the view
 * through ViewBag.textou and ViewBag.textog. AnalisarIA cuts the posted text at the stack-trace
 * end marker, resolves DefaultWebController from the request services and returns that action's
 * message wrapped in RespostaAnalisarIA.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Text;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    public class MostrarlogController : BaseController
    {
        // abrir arquivo de log
        // MOSTRAR
        [HttpGet("Mostrarlog")]
        public IActionResult Mostrarlog()
		{
            // Only an exact, case-sensitive match selects this branch; when the file is missing,
            // neither ViewBag value is set here or in the converter branch.
            if (Request.Query["arq"].ToString() == "log_install.log")
            {
                var path5 = mpathr() + @"/log/log_install.log";

                string xA = "<br/>Log de instalação/atualização (Pressione F5 para atualizar)<br/>";

                if (System.IO.File.Exists(path5))
                {
                    try
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(path5, Encoding.UTF8))
                        {
                            string line;
                            // ReadLine strips line endings, so each line gets its own br; an empty
                            // file still yields the header and the closing note.
                            while ((line = sr.ReadLine()) != null)
                            {
                                xA = xA + line + "<br/>";
                            }
                        }
                        xA += "<br/>--> Ao concluir, feche essa janela!<br/>";
                    }
                    catch (Exception e)
                    {
                        // A read failure keeps the lines gathered so far and appends the exception
                        // message, so the page still renders.
                        xA = xA + "Erro ao exibir o LOG: " + e.Message;
                    }

                    ViewBag.textou = xA;
                    ViewBag.textog = "";
                }
            }
            else if (Request.Query["arq"].ToString() == "converter")
            {
                var path5 = mpathr() + @"/log/log_convert.txt";

                string xA = "<br/>Log conversão (Pressione F5 para atualizar - e acompanhe a finalização na 1a tela)<br/>";

                if (System.IO.File.Exists(path5))
                {
                    try
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(path5, Encoding.UTF8))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                xA = xA + line + "<br/>";
                            }
                        }
                        xA += "<br/>--> Ao concluir, feche essa janela!<br/>";
                    }
                    catch (Exception e)
                    {
                        xA = xA + "Erro ao exibir o LOG: " + e.Message;
                    }

                    ViewBag.textou = xA;
                    ViewBag.textog = "";
                }
            }
            else
            {
                // In this branch xA collects the error and general logs for textog, while path5 is
                // reused to hold the user's log text for textou.
                var path5 = "";
                var xA = "";
                string path2 = mpathr() + @"/Log/Error.log";
                if (System.IO.File.Exists(path2))
                {
                    try
                    {
                        xA += "<br/>** ERROR **<br/>";
                        System.IO.StreamReader file = new System.IO.StreamReader(path2, Encoding.Default);
                        // Peek returns -1 at end of stream, which ends the loop after the last
                        // line.
                        while (file.Peek() != -1)
                        {
                            xA = xA + file.ReadLine() + "<br/>";
                        }
                        file.Close();
                    }
                    catch (Exception e)
                    {
                        xA = xA + "Erro ao exibir o LOG: " + e.Message;
                    }
                }
                var usuario = Request.Query["usuario"].ToString();
                // After this line usuario always equals the session login, whatever the query
                // passed; for example usuario=ana with a session login of bia reads log_bia.txt.
                if (string.IsNullOrEmpty(usuario) || usuario != Session("login")) usuario = Session("login");
                ViewBag.login = usuario;
                // Both paths are made absolute so the prefix test below compares resolved
                // locations; a user log is shown only when its full path starts with the log
                // folder path and the file exists.
                string pastaLog = System.IO.Path.GetFullPath(mpathr() + @"/log/");
                path2 = System.IO.Path.GetFullPath(mpathr() + @"/log/log_" + usuario + ".txt");
                if (path2.StartsWith(pastaLog, StringComparison.Ordinal) && System.IO.File.Exists(path2))
                {
                    try
                    {
                        path5 = "<br/>Log usuario: " + usuario + "<br/>";
                        System.IO.StreamReader file = new System.IO.StreamReader(path2, Encoding.Default);
                        while (file.Peek() != -1)
                        {
                            path5 = path5 + file.ReadLine() + "<br/>";
                        }
                        file.Close();
                    }
                    catch (Exception e)
                    {
                        path5 = path5 + "Erro ao exibir o LOG: " + e.Message;
                    }

                    ViewBag.textou = path5;
                }
                else
                {
                    // textou is set to empty here so the view gets an empty user section rather
                    // than an unset value.
                    ViewBag.textou = "";
                }

                path2 = mpathr() + @"/log/log_geral.txt";
                if (System.IO.File.Exists(path2))
                {
                    try
                    {
                        xA += "<br/>Log GERAL<br/>";
                        System.IO.StreamReader file = new System.IO.StreamReader(path2, Encoding.Default);
                        while (file.Peek() != -1)
                        {
                            xA = xA + file.ReadLine() + "<br/>";
                        }
                        file.Close();
                    }
                    catch (Exception e)
                    {
                        xA = xA + "Erro ao exibir o LOG: " + e.Message;
                    }
                }

                // textog holds the error log before the general log, in the order they were
                // appended; it is empty when neither file exists.
                ViewBag.textog = xA;
            }

			return View();
		}

        [HttpPost]
        public async Task<IActionResult> AnalisarIA([FromBody] string dados)
        {
            // IndexOf is -1 when the marker is absent, and then no analysis runs and an empty
            // mensagem is returned; with the marker at index 120, only the first 120 characters
            // follow the prompt.
            int pfim = dados.IndexOf("--- End of stack trace");
            if (pfim >= 0)
            {
                string msg = "Analise esse erro (dashboard web devextreme devexpress): ";
                GerarSaudeIARequest request1 = new GerarSaudeIARequest();
                request1.Pergunta = msg + dados.Substring(0, pfim);
                // historico "nao" and tp "BI" are fixed values sent with every request.
                request1.historico = "nao";
                request1.tp = "BI";
                request1.Resultado = "";
                // The controller is taken from the request's service container, so it must be
                // registered there; GetRequiredService throws if it is not.
                DefaultWebController dwc = HttpContext.RequestServices.GetRequiredService<DefaultWebController>();
                var iresult = await dwc.GerarIASaude(request1);
                // Only an OkObjectResult yields a message; any other result, a JsonResult
                // included, ends with the empty reply below.
                var reduced1 = iresult as OkObjectResult;
                if (reduced1 != null)
                {
                    dynamic valor = reduced1.Value;
                    // message is bound at run time on the result's value, and ?. gives null when
                    // message itself is null.
                    object mensagem = valor.message?.ToString();
                    return Json(new RespostaAnalisarIA<Object>(mensagem));
                }
                else
                {
                    var reduced2 = iresult as JsonResult;
                    if (reduced2 != null)
                    {
                        string sx = System.Text.Json.JsonSerializer.Serialize(reduced2.Value);
                    }
                }
            }
            return Json(new RespostaAnalisarIA<string>(""));
        }
    }

    /// <summary>
    /// Stands for the anonymous object { mensagem } that AnalisarIA answers with.
    /// </summary>
    public class RespostaAnalisarIA<T>
    {
        public RespostaAnalisarIA(T mensagem) { this.mensagem = mensagem; }
        /// <summary>
        /// The name is already lower case, so ASP.NET Core's default camel-case naming keeps the
        /// JSON key as mensagem.
        /// </summary>
        public T mensagem { get; }
    }
}
