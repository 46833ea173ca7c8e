/*
 * Restores a dashboard from a backup file. The POST action builds the dashboards folder for the
 * current company and module, and rejects any backup path outside that folder. It copies the
 * backup to a new file with a timestamp suffix, then overwrites the dashboard XML named by the
 * part of the file name before "___" or "_". Every outcome, including a caught exception, is
 * returned as 200 OK with a success flag and a message.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConfiguracoesDashboardWebController : BaseController
    {
        private string lempresa = "";

        private static readonly Random random = new Random();
        private static readonly string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public ConfiguracoesDashboardWebController() { }

        #region Dashboards
        [HttpPost]
        public IActionResult Restaurar([FromBody] Prop dados)
        {
            try
            {
                string basePath = System.IO.Directory.GetCurrentDirectory().Replace(@"\", "/");
                // The folder depends on the "lempresa" and "modulo" values held in ContextManager,
                // resolved under the process working directory.
                string CaminhoBD = basePath + "/" + ContextManager.GetValue("lempresa") + "/intranet/" + ContextManager.GetValue("modulo") + "/DashboardWeb";

                // The trailing slash keeps sibling folders such as "DashboardWeb2" from passing
                // the prefix check, and GetFullPath collapses ".." segments first.
                string pastaDashboards = System.IO.Path.GetFullPath(CaminhoBD).Replace(@"\", "/").TrimEnd('/') + "/";
                var s = System.IO.Path.GetFullPath(dados.itemname).Replace(@"\", @"/");
                // File names on Windows ignore case, so the check does too there.
                var comparacao = System.IO.Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                if (!s.StartsWith(pastaDashboards, comparacao))
                {
                    return Ok(new RespostaRestauracao<bool, string>(false, "Backup inválido: " + dados.itemname));
                }

                // Overwrite is off, so a second restore of the same file within the same second
                // throws; the catch below reports it.
                System.IO.File.Copy(s, s + "___" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));

                // Given ".../DashboardWeb/Vendas___x", i stops at "___", so ss1 becomes
                // ".../DashboardWeb/Vendas".
                int i = s.IndexOf("___");
                if (i == -1)
                    i = s.IndexOf("_");

                if (i >= 0)
                {
                    var ss1 = s.Substring(0, i);
                    i = ss1.IndexOf("DashboardWeb/");
                    if (i >= 0)
                    {
                        // 13 is the length of "DashboardWeb/", which leaves "Vendas", so the
                        // target file is "Vendas.xml".
                        ss1 = ss1.Substring(i + 13);
                        System.IO.File.Copy(s, CaminhoBD + "/" + ss1 + ".xml", true);
                    }
                }
                else
                {
                    return Ok(new RespostaRestauracao<bool, string>(false, "Backup inválido: " + s));
                }

                return Ok(new RespostaRestauracao<bool, string>(true, ""));

            }
            catch (Exception ex)
            {
                return Ok(new RespostaRestauracao<bool, string>(false, ex.Message));
            }

        }
        #endregion Dashboards
    }

    public class ListViewJuncaoFonteDados
    {
        private string _idFonteDados;
        private string _aba;
        private string _fonteDados;
        private string _nomeFonteDados;


        public string DescricaoFonteDados { get => _idFonteDados; set => _idFonteDados = value; }
        public string Aba { get => _aba; set => _aba = value; }
        public string FonteDados { get => _fonteDados; set => _fonteDados = value; }
        public string NomeFonteDados { get => _nomeFonteDados; set => _nomeFonteDados = value; }
    }

    public class ListViewCores
    {
        private string _cores;
        private string _nome;


        public string Cores { get => _cores; set => _cores = value; }
        public string Nome { get => _nome; set => _nome = value; }
    }

    /// <summary>
    /// Both values arrive as strings, and this class does no parsing.
    /// </summary>
    public class BtnTvRequest
    {
        public string indeterminado { get; set; }
        public string random { get; set; }
    }
}
