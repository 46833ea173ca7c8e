using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using TelleNo.Architecture.Web.Services;
using BIWebIA.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TelleNo.Architecture.Web.Controllers;

public partial class BaseController : Controller
{
        public void verifica_permissoes_linux_recursivo(string path)
        {
            string[] fileSystemEntries = Directory.GetFileSystemEntries(path);
            foreach (string path2 in fileSystemEntries)
            {
                if (Directory.Exists(path2))
                {
                    chmod(path2);
                    verifica_permissoes_linux_recursivo(path2);
                }
            }
        }

        public IActionResult CopyDirectory(string Src, string Dest, int tot)
        {
            try
            {
                if (!Directory.Exists(Dest))
                    CreateDirectory1(Dest);
                if (Dest.Substring(Dest.Length - 1, 1) != Conversions.ToString(Path.DirectorySeparatorChar))
                    Dest = Dest + Conversions.ToString(Path.DirectorySeparatorChar);
                string[] fileSystemEntries = Directory.GetFileSystemEntries(Src);
                tot += fileSystemEntries.Count();
                foreach (string path in fileSystemEntries)
                {
                    if (Directory.Exists(path))
                    {
                        IActionResult act = CopyDirectory(path, Dest + Path.GetFileName(path), tot);
                        if (act is OkObjectResult)
                        {
                            CopyResult act2 = (((OkObjectResult)act).Value as CopyResult);

                            if (act2 != null)
                            {
                                tot = act2.Total;
                            }
                            else
                            {
                                tot = 0;
                            }
                        }
                        else
                        {
                            tot = 0;
                        }
                    }
                    else
                    {
                        try
                        {
                            System.IO.File.Copy(path, Dest + Path.GetFileName(path), true);
                        }
                        catch(Exception ex)
                        {
                            grava_log_operacoes("", "", "", "Ero Backup Semanal", ex.Message);
                        }
                    }
                }
                
                return Ok(new CopyResult
                {
                    Status = true,
                    Total = tot
                });
                
            }
            catch (Exception ex)
            {
                return Ok(new CopyResult
                {
                    Status = false,
                    message = ex.Message
                });
            }
        }

        public string info()
        {
            string str = "";
            string str1 = "";
            string str2 = read(Directory.GetCurrentDirectory() + "/modulos.ini", "oem", "", (string)null, 0);
            string str3 = Dns.GetHostName().ToString();
            string path = Directory.GetCurrentDirectory() + "/license_" + str3 + ".dll";
            if (!System.IO.File.Exists(path))
                path = Directory.GetCurrentDirectory() + "/license.dll";
            if (string.IsNullOrEmpty(Strings.Trim(str2)))
                str2 = Strings.Trim(Encrypt(nread(path, Encrypt("oem"))));
            string str4 = Conversions.ToString('\r') + traduz("Licenciado para: ") + str2;
            if (Strings.Trim(cread(Directory.GetCurrentDirectory() + "/config.ini", "licenciadoo", "false")) == "true")
                str4 = "";
            if (System.IO.File.Exists(Directory.GetCurrentDirectory() + "/bin/MyBI.dll"))
            {
                string shortDateString = System.IO.File.GetLastWriteTime(Directory.GetCurrentDirectory() + "/bin/MyBI.dll").ToShortDateString();
                DateTime dateTime = Conversions.ToDate(shortDateString);
                str1 = Strings.Mid(dateTime.Year.ToString(), 3, 2) + "." + dateTime.Month.ToString() + "." + dateTime.Day.ToString();
            }
            str = traduz("Empresa: ") + ContextManager.GetValue("lempresa") + str4 + Conversions.ToString('\r') + traduz("Versão: ") + str1 + Conversions.ToString('\r') + traduz("Usuário: ") + Session("login");
            return str;
        }

        public static bool ValidaDados(string input, int n = 0)
        {
            string str = "select,insert,update,delete,drop,--,',or";
            if (n == 1)
                str = "insert,update,delete,drop";
            string[] MyArray = Strings.Split(str, ",");
            string[] Words = (input ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int num = Information.LBound(MyArray, 1);
            int num2 = Information.UBound(MyArray, 1);
            for (int i = num; i <= num2; i++)
            {
                if (Words.Contains(MyArray[i], StringComparer.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        public void grava_logw(string lo_login, string lo_empresa, string lo_whats, string lo_message)
        {
            string text = DateTime.Now.ToString("yyyyMM");
            using (StreamWriter streamWriter = new StreamWriter(mpathr() + "/log/log_operacoes_" + text + ".log", append: true))
            {
                streamWriter.WriteLine(Conversions.ToString(DateTime.Now) + " " + lo_login + " " + lo_empresa + " " + lo_whats + " " + lo_message);
            }
        }

        public void grava_log_whats(string lo_login, string lo_modulo = "", string lo_empresa = "", string lo_operacao = "", string lo_conteudo = "")
        {
            try
            {
                string titulo = (lo_login ?? "").ToLowerInvariant();
                string[] indicadoresProblema = new string[]
                {
                    "erro", "error", "exceção", "exception", "falha", "failed",
                    "inválid", "invalid", "incomplet", "não encontr", "nao encontr",
                    "not found", "desconhecid", "unknown", "rejeitad", "recusad",
                    "negad", "unauthorized", "forbidden", "sem url", "token vazio",
                    "key não", "key nao"
                };
                bool operacaoWhats = titulo.Contains("whats recebido") ||
                    titulo.Contains("whats webhook acionado") ||
                    titulo.Contains("mensagem duplicada ignorada") ||
                    titulo.Contains("whats resposta enviada") ||
                    titulo.Contains("chamado interno whats");

                if (!operacaoWhats && !indicadoresProblema.Any(indicador => titulo.Contains(indicador)))
                    return;

                if (!Directory.Exists(mpathr() + "/log"))
                    CreateDirectory1(mpathr() + "/log");

                string text = DateTime.Now.ToString("yyyyMM");
                using (StreamWriter streamWriter = new StreamWriter(mpathr() + "/log/log_whats_" + text + ".log", append: true))
                {
                    streamWriter.WriteLine(Conversions.ToString(DateTime.Now) + " " + lo_login + " " + lo_modulo + " " + lo_empresa + " " + lo_operacao + " " + lo_conteudo);
                }
            }
            catch (Exception ex)
            {
                grava_log("erro ao gravar log whats", ex.Message, "", 0);
            }
        }

        public void grava_log_operacoes(string lo_login, string lo_modulo, string lo_empresa, string lo_operacao, string lo_conteudo)
        {
            lock (_lock)
            {
                if (!Directory.Exists(mpathr() + "/logOperacoes"))
                    CreateDirectory1(mpathr() + "/logOperacoes");
                string text = DateTime.Now.ToString("yyyyMM");
                using (StreamWriter streamWriter = new StreamWriter(mpathr() + "/logOperacoes/log_operacoes_" + text + ".log", append: true))
                {
                    streamWriter.WriteLine(Conversions.ToString(DateTime.Now) + " " + lo_login + " " + lo_modulo + " " + lo_empresa + " " + lo_operacao + " " + lo_conteudo);
                }
            }
        }

        public void grava_log_operacoes(BIWebIA.Models.log_gravacoes log, string lo_modulo)
        {
            grava_log_operacoes(log.log_texto, lo_modulo, "", "", log.urlportal);
        }

        /// <summary>
        /// The portal path a scheduled job logs under when it was started without one: this program's working folder.
        /// </summary>
        public string getWebPathFenraVelJob(string caminho)
        {
            return string.IsNullOrEmpty(caminho) ? mpathr() : caminho;
        }

        public string selidioma(string loa)
        {
            string text = Strings.LCase(loa);
            if (!(text == "english" || text == "inglês"))
            {
                if (text == "spanish" || text == "espanhol")
                    return "es";
                return "pt-BR";
            }
            return "en";
        }

        public string pega_conexao()
        {
            string text = ContextManager.GetValue("lempresa") ?? string.Empty;
            string text2 = ContextManager.GetValue("login") ?? string.Empty;
            string text3 = ContextManager.GetValue("modulo") ?? string.Empty;
            string text4 = ContextManager.GetValue("tipoconexao") ?? string.Empty;

            DataTable dataTable = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + text3.Replace("'", "''") + "' and empresa='" + text.Replace("'", "''") + "'", fconexaoap(), "sqlite", "", "");
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                string text5 = snull(readu("texcecao", text2), "");
                string text6 = decifrar(snull(reademp("empstring", text), ""));
                string text7 = decifrar(snull(readu("ustring", text2), ""));
                string text8 = decifrar(snull(readu("usenhastring", text2), ""));
                string text9 = snull(reademp("empsenhastring", text), "");
                string text10 = decifrar(snull(dataTable.Rows[0]["tconexao"], ""));
                text10 = text10.Replace("#senha#", snull(dataTable.Rows[0]["txtsenha"], ""));
                if (!string.IsNullOrEmpty(Strings.Trim(text6)))
                {
                    text6 = text6.Replace('\r', ' ');
                    text6 = text6.Replace('\n', ' ');
                    text10 = text6;
                    text10 = text10.Replace("#senha#", text9);
                }
                if (text6 != "")
                {
                    text10 = text6.Replace("#senha#", text9);
                }
                if (text7 != "" & !text5.Contains(text3))
                {
                    text7 = text7.Replace('\r', ' ').Replace('\n', ' ');
                    text7 = text7.Replace("#senha#", text8);
                    text10 = text7;
                }

                if (text10.Contains("#senha#", StringComparison.OrdinalIgnoreCase))
                {
                    grava_log("Conexao BI com marcador de senha nao resolvido", $"empresa={text}; modulo={text3}; login={text2}", "", 1);
                }
                
                if (!string.IsNullOrEmpty(Session("nomebanco")))
                {
                    text10 = trocabanco(text10, Session("nomebanco"));
                }
                if (!string.IsNullOrEmpty(Session("nomeservidor")))
                {
                    text10 = trocaservidor(text10, Session("nomeservidor"));
                }
                if (text4 == "SQL" && text10.IndexOf("TrustServerCertificate") == -1)
                {
                    text10 += ";TrustServerCertificate=True";
                }
                return text10;
            }
            return null;
        }

        public string trocaservidor(string cone, string nomeservidor)
        {
            string not_null_cone = cone;
            int num = 0;
            int num2 = Strings.InStr(Strings.LCase(cone), "server=");
            num = 7;
            if (num2 == 0)
            {
                num2 = Strings.InStr(Strings.LCase(cone), "data source");
                num = 12;
            }
            int num3 = 0;
            if (num2 > 0)
            {
                num3 = Strings.InStr(num2 + 1, Strings.LCase(cone), ";");
                if (num3 > 0)
                {
                    string text = Strings.Mid(cone, num2 + num, num3 - num2 - num);
                    not_null_cone = Strings.Replace(cone, text, nomeservidor, 1, -1);
                }
                else
                {
                    string text2 = Strings.Mid(cone, num2 + num);
                    not_null_cone = Strings.Replace(cone, text2, nomeservidor, 1, -1);
                }
            }

            grava_log("troca_servidor", "", nomeservidor);
            return not_null_cone;
        }

        public string trocabanco(string cone, string nomebanco)
        {
            string not_null_cone = null;
            not_null_cone = cone;
            int num = 0;
            int num2 = Strings.InStr(Strings.LCase(cone), "initial catalog");
            num = 16;
            if (num2 == 0)
            {
                num2 = Strings.InStr(Strings.LCase(cone), "database");
                num = 9;
            }

            int num3 = 0;
            if (num2 > 0)
            {
                num3 = Strings.InStr(num2 + 1, Strings.LCase(cone), ";");
                if (num3 > 0)
                {
                    string text = Strings.Mid(cone, num2 + num, num3 - num2 - num);
                    not_null_cone = Strings.Replace(cone, text, nomebanco, 1, -1);
                }
                else
                {
                    string text2 = Strings.Mid(cone, num2 + num);
                    not_null_cone = Strings.Replace(cone, text2, nomebanco, 1, -1);
                }
            }

            grava_log("troca_nomebanco", "", nomebanco);
            return not_null_cone;
        }

        public string repc(string x, string lastname = "", string mask = "", string login = "", string grupos = "", string usu = "")
        {
            string result = null;
            string textrpc = "";
            usu = "";
            if (base.HttpContext != null)
            {
                login = ContextManager.GetValue("login") ?? string.Empty;
                grupos = ContextManager.GetValue("grupousuario");
                usu = ContextManager.GetValue("amigavel");

                x = x.Replace("#projeto#", Session("modulo"));
                x = x.Replace("#empresa#", Session("lempresa"));
            }
            x = x.Replace("#login#", login);
            x = DashboardLastUpdate.Expand(this, x);
            x = x.Replace("#login_amigavel#", usu);
            x = x.Replace("#perfil#", ContextManager.GetValue("perfil") ?? string.Empty, StringComparison.OrdinalIgnoreCase);

            string directParams = ContextManager.GetValue("parametrosdireto") ?? string.Empty;
            foreach (string rawParam in directParams.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string param = rawParam.Trim();
                if (param.Length == 0)
                    continue;

                string paramValue = ContextManager.GetValue(param) ?? string.Empty;
                x = x.Replace("#" + param + "#", paramValue, StringComparison.OrdinalIgnoreCase);
            }
            
            result = x;
            if (Strings.InStr(x, "#grupousuario#", CompareMethod.Binary) > 0 & !string.IsNullOrEmpty(grupos))
            {
                string[] array = Strings.Split(grupos, ",");
                string text = "";
                int num;
                if (array.Length == 1)
                {
                    x = x.Replace("#grupousuario#", Strings.Trim(grupos));
                }
                else
                {
                    int num2 = 0;
                    int num3 = array.Length - 1;
                    while (true)
                    {
                        num = num2;
                        int num4 = num3;
                        if (num > num4)
                        {
                            break;
                        }

                        if (!string.IsNullOrEmpty(Strings.Trim(text)))
                            text += ",";
                        string to_si = "'";
                        string cl_si = "'";
                        if (num2 == 0)
                            to_si = "";

                        if (num2 == array.Length - 1)
                            cl_si = "";

                        text = text + to_si + Strings.Trim(array[num2]) + cl_si;

                        num = num2 + 1;
                        num2 = num;
                    }
                    grava_log("grupos=", text);
                    x = x.Replace("#grupousuario#", Strings.Trim(text));
                }
            }

            try
            {
                if (Session("parametroav") != "")
                {
                    string[] array2 = Session("parametroav").ToString()?.Split("=");
                    x = Strings.Replace(x, "#" + array2[0] + "#", array2[1]);
                }
            }
            catch
            {
            }

            x = x.Replace("#dataehora#", DateTime.Now.ToString());

            x = x.Replace("#login#", login);
            try
            {
                int num5 = 0;
                while (Strings.InStr(Strings.LCase(x), "#tfiltro4") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro3") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro2") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro") > 0 | Strings.InStr(Strings.LCase(x), "#combo") > 0 | Strings.InStr(Strings.LCase(x), "gauge_") > 0 | Strings.InStr(Strings.LCase(x), "label_") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro") > 0 | Strings.InStr(Strings.LCase(x), "#") > 0 | Strings.InStr(Strings.LCase(x), "#diasuteis#") > 0)
                {
                    textrpc = extrai(x);
                    if (Strings.LCase(textrpc) == "tfiltro")
                    {
                        x = x.Replace("#tfiltro#", base.ViewBag.tfiltro);
                        result = x;
                    }
                    else if (Strings.LCase(textrpc) == "tfiltro2")
                    {
                        x = x.Replace("#tfiltro2#", base.ViewBag.tfiltro2);
                        result = x;
                    }
                    else if (Strings.LCase(textrpc) == "tfiltro3")
                    {
                        x = x.Replace("#tfiltro3#", base.ViewBag.tfiltro3);
                        result = x;
                    }
                    else if (Strings.LCase(textrpc) == "tfiltro4")
                    {
                        x = x.Replace("#tfiltro4#", base.ViewBag.tfiltro4);
                        result = x;
                    }
                    else
                    {
                        num5++;
                        if (num5 == 10)
                        {
                            break;
                        }
                    }
                }

                result = x;
            }
            catch (Exception)
            {
                result = x;
            }

            return result;
        }   
}
