/*
 * Handles dashboard-editor requests for a web controller. It keeps dashboard and component
 * settings in .ini files: background and card images, a demo watermark and a heat-map GeoJSON
 * reference. It stores and reads SQL text and descriptions for data sources, looks up a
 * connection's type, and passes user questions to an AI response helper. Image uploads arrive as
 * data URLs and are decoded into wwwroot/images under a random name; only that name is written to
 * the component's .ini. InicializarImagemFundoBeltaro and RemoverImagemFundoDashboard share flag
 * keys in formatacao.ini, so each depends on what the other writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Collections.Generic;
using System.Threading.Tasks;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Parameters;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ExcelDataReader;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Applies or clears the demo watermark as the dashboard background, then returns the
        /// background settings. The watermark is set only when dados.demoBeltaro is true, no
        /// background is stored and the user has not disabled it. It is cleared only when demo mode
        /// is off, the auto flag is "true" and the stored background is the watermark file.
        /// modifiedInInitializ tells the caller whether either branch wrote anything.
        /// </summary>
        [HttpPost]
        public ActionResult InicializarImagemFundoBeltaro([FromBody] Prop dados)
        {
            dynamic dash = dados.dashboard;
            string path = mpath("") + "/intranet/" + Session("modulo"); ;
            path = path.Replace("/", "/");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // All dashboard-level keys for a module live in this one formatacao.ini, with the
            // dashboard value as the section.
            path = path + "/formatacao.ini";
            string dashboardImageBackground = Strings.Trim(rread1(path, dash, "dashboard-image-background", ""));
            string beltaroDashboardBackgroundAuto = Strings.Trim(rread1(path, dash, "beltaro-dashboard-background-auto", ""));
            string userDisabledBackgroundBeltaro = Strings.Trim(rread1(path, dash, "beltaro-dashboard-background-user-disabled", ""));
            // A flag counts as set only when its text is "true" in any letter case; an empty or
            // any other value counts as false.
            bool autoBackgroundEnabled = string.Equals(beltaroDashboardBackgroundAuto, "true", StringComparison.OrdinalIgnoreCase);
            bool userDisableBackgroundEnabled = string.Equals(userDisabledBackgroundBeltaro, "true", StringComparison.OrdinalIgnoreCase);

            bool modifiedInInitializ = false;

            //Inicialização auto do background
            if(dados.demoBeltaro && (string.IsNullOrEmpty(dashboardImageBackground)) && !userDisableBackgroundEnabled)
            {
                // Besides the image, this turns on the general component options and background
                // transparency, marks the watermark as initialized and automatic, and clears any
                // earlier user opt-out.
                dashboardImageBackground = "beltaro-fendatra-watermark.png";
                wwrite(path, dash, "dashboard-image-background", dashboardImageBackground, mpath(""));
                wwrite(path, dash, "modo-image-background", "default", mpath(""));
                wwrite(path, dash, "component-aplicar-background-transparency-geral", "true", mpath(""));
                wwrite(path, dash, "ativar-configuracao-geral-componente-geral", "true", mpath(""));
                wwrite(path, dash, "beltaro-dashboard-background-initialized", "true", mpath(""));
                wwrite(path, dash, "beltaro-dashboard-background-auto", "true", mpath(""));
                wwrite(path, dash, "beltaro-dashboard-background-user-disabled", string.Empty, mpath(""));
                modifiedInInitializ = true;
            }
            //Limpeza background
            else if (!dados.demoBeltaro && autoBackgroundEnabled && string.Equals(dashboardImageBackground, "beltaro-fendatra-watermark.png", StringComparison.OrdinalIgnoreCase))
            {
                // Clearing keeps the auto flag at "true", so the watermark can be applied again if
                // demo mode returns; the user-disabled key is not touched.
                dashboardImageBackground = string.Empty;
                wwrite(path, dash, "dashboard-image-background", string.Empty, mpath(""));
                wwrite(path, dash, "component-aplicar-background-transparency-geral", string.Empty, mpath(""));
                wwrite(path, dash, "ativar-configuracao-geral-componente-geral", string.Empty, mpath(""));
                wwrite(path, dash, "beltaro-dashboard-background-auto", "true", mpath(""));
                modifiedInInitializ = true;
            }
            
            // Read after both branches so the response reflects any values just written.
            string componentGlobalBackgroundBlur = Strings.Trim(rread1(path, dash, "component-aplicar-background-transparency-geral", ""));
            string gerenalComponentOptions = Strings.Trim(rread1(path, dash, "ativar-configuracao-geral-componente-geral", ""));

            return Json(new { dashboardImageBackground, componentGlobalBackgroundBlur, gerenalComponentOptions, modifiedInInitializ });
        }

        /// <summary>
        /// Stores an uploaded image as a component's background. fileBase64 must be a data URL such
        /// as "data:image/png;base64,...". Its MIME subtype becomes the file extension and must be
        /// one of the listed image types, or the method returns without writing anything. Invalid
        /// base64 after the comma makes Convert.FromBase64String throw a FormatException.
        /// </summary>
        [HttpPost]
        public void SalveImagemFundoComponente([FromBody] Prop dados)
        {
            dynamic dash = dados.dashboard;
            string path = dados.path;
            string fileBase64 = dados.fileBase64;
            dynamic componenteId = dados.componenteId;

            if (!string.IsNullOrEmpty(fileBase64))
            {
                string fileExtension = GetFileExtension(fileBase64);
                if (!new[] { "png", "jpeg", "jpg", "gif", "webp", "bmp" }.Contains(fileExtension.ToLowerInvariant())) return;
                // Keeps only the text after the first comma, dropping the "data:...;base64"
                // header.
                fileBase64 = fileBase64.Substring(fileBase64.IndexOf(",") + 1);
                byte[] fileBytes = Convert.FromBase64String(fileBase64);
                // Each upload gets a new GUID name, so uploads never overwrite each other; this
                // method does not delete earlier files.
                string fileName = Guid.NewGuid().ToString() + "." + fileExtension;
                System.IO.Directory.CreateDirectory(mpathr() + "/wwwroot/images");
                System.IO.File.WriteAllBytes(mpathr() + "/wwwroot/images/" + fileName, fileBytes);
                // salvar 
                path = path + "/intranet/" + Session("modulo");
                string ini_path = pathformat(dash);
                // Path.GetFileName keeps only the last segment of the id, so an id like "../x"
                // still names "x.ini" inside the pathformat folder.
                ini_path = ini_path + "/" + Path.GetFileName("" + componenteId) + ".ini";
                ini_path = ini_path.Replace("/", "/");
                // The section is the dashboard and the component id joined by an underscore; for
                // example, "d1" and "c7" give "d1_c7".
                wwrite(ini_path, dash + "_" + componenteId, "componente-image-background", fileName, path);
            }
        }

        /// <summary>
        /// Same flow as SalveImagemFundoComponente, but the file name is recorded under the card
        /// image key instead of the background key.
        /// </summary>
        [HttpPost]
        public void SalveImagemCardComponente([FromBody] Prop dados)
        {
            dynamic dash = dados.dashboard;
            string path = dados.path;
            string fileBase64 = dados.fileBase64;
            dynamic componenteId = dados.componenteId;

            if (!string.IsNullOrEmpty(fileBase64))
            {
                string fileExtension = GetFileExtension(fileBase64);
                if (!new[] { "png", "jpeg", "jpg", "gif", "webp", "bmp" }.Contains(fileExtension.ToLowerInvariant())) return;
                fileBase64 = fileBase64.Substring(fileBase64.IndexOf(",") + 1);
                byte[] fileBytes = Convert.FromBase64String(fileBase64);
                string fileName = Guid.NewGuid().ToString() + "." + fileExtension;
                System.IO.Directory.CreateDirectory(mpathr() + "/wwwroot/images");
                System.IO.File.WriteAllBytes(mpathr() + "/wwwroot/images/" + fileName, fileBytes);
                // salvar 
                path = path + "/intranet/" + Session("modulo");
                string ini_path = pathformat(dash);
                ini_path = ini_path + "/" + Path.GetFileName("" + componenteId) + ".ini";
                ini_path = ini_path.Replace("/", "/");
                wwrite(ini_path, dash + "_" + componenteId, "componente-card-image", fileName, path);
            }
        }

        /// <summary>
        /// Clears the heat-map GeoJSON reference in the component's .ini by writing an empty value
        /// under the same section scheme as the image methods.
        /// </summary>
        [HttpPost]
        public void RemoverGeoJsonMapaCalorComponente([FromBody] Prop dados)
        {
            dynamic dash = dados.dashboard;
            string path = dados.path;
            dynamic componenteId = dados.componenteId;

            string ini_path = pathformat(dash);
            ini_path = ini_path + "/" + Path.GetFileName("" + componenteId) + ".ini";
            ini_path = ini_path.Replace("/", "/");
            wwrite(ini_path, dash + "_" + componenteId, "componente-mapa-geojson", string.Empty, path);
        }

        /// <summary>
        /// Clears the component's background key by writing an empty value. This method itself
        /// deletes no file from wwwroot/images.
        /// </summary>
        [HttpPost]
        public void RemoverImagemFundoComponente([FromBody] Prop dados)
        {
            dynamic dash = dados.dashboard;
            string path = dados.path;
            dynamic componenteId = dados.componenteId;
            // salvar 
            path = path + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");
            string ini_path = pathformat(dash);
            ini_path = ini_path + "/" + Path.GetFileName("" + componenteId) + ".ini";
            ini_path = ini_path.Replace("/", "/");
            wwrite(ini_path, dash + "_" + componenteId, "componente-image-background", string.Empty, path);
        }

        /// <summary>
        /// Clears the component's card image key in the same way as RemoverImagemFundoComponente;
        /// no image file is deleted here.
        /// </summary>
        [HttpPost]
        public void RemoverImagemCardComponente([FromBody] Prop dados)
        {
            dynamic dash = dados.dashboard;
            string path = dados.path;
            dynamic componenteId = dados.componenteId;
            // salvar 
            path = path + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");
            string ini_path = pathformat(dash);
            ini_path = ini_path + "/" + Path.GetFileName("" + componenteId) + ".ini";
            ini_path = ini_path.Replace("/", "/");
            wwrite(ini_path, dash + "_" + componenteId, "componente-card-image", string.Empty, path);
        }

        /// <summary>
        /// Removes the dashboard background and records that the user turned it off. The
        /// user-disabled flag blocks the watermark branch of InicializarImagemFundoBeltaro. If the
        /// watermark had been initialized, the auto flag is also set to "false", so that method's
        /// clearing branch no longer matches either.
        /// </summary>
        [HttpPost]
        public void RemoverImagemFundoDashboard([FromBody] Prop dados)
        {
            string path = mpath("");
            dynamic dash = dados.dashboard;
            path = path + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");

            wwrite(path + "/formatacao.ini", dash, "dashboard-image-background", string.Empty, path);
            //se o beltaro background estiver ativado, desativa ele
            string isBeltaroBackground = Strings.Trim(rread1(path + "/formatacao.ini", dash, "beltaro-dashboard-background-initialized", ""));
            if (string.Equals(isBeltaroBackground, "true", StringComparison.OrdinalIgnoreCase)) 
            {
                wwrite(path + "/formatacao.ini", dash, "beltaro-dashboard-background-auto", "false", path);
            }
            wwrite(path + "/formatacao.ini", dash, "beltaro-dashboard-background-user-disabled", "true", path);
        }

        /// <summary>
        /// Returns the MIME subtype of a data URL. For example, "data:image/jpeg;base64,..." gives
        /// the prefix "data:image/jpeg;base64", the MIME type "image/jpeg" and the result "jpeg".
        /// It returns "" when the prefix lacks ':', ';' or '/', or when the MIME type does not have
        /// exactly one '/'. The input must contain a comma: otherwise IndexOf returns -1 and
        /// Substring throws.
        /// </summary>
        public string GetFileExtension(string base64String)
        {
            string prefix = base64String.Substring(0, base64String.IndexOf(","));
            // Verifica se a string contém os elementos esperados (data, :, ;, /)
            if (prefix.Contains(':') == false || prefix.Contains(';') == false || prefix.Contains('/') == false)
            {
                return ""; // Retorna string vazia caso a string não tenha o formato esperado
            }
            string mimeType = prefix.Split(':')[1].Split(';')[0];
            // Agora, a extração do subtipo MIME deve ser mais segura
            var mimeParts = mimeType.Split('/');
            if (mimeParts.Length != 2) // Verifica se o tipo MIME tem o formato esperado
            {
                return ""; // Retorna string vazia caso o MIME type seja inválido
            }
            // Subtypes such as "svg+xml" come back unchanged and are then rejected by the callers'
            // allow list.
            string subType = mimeParts[1]; // Pega o subtipo MIME (ex: "png", "jpeg")
            return subType;
        }

        /// <summary>
        /// Saves a data source's SQL text and its description as two files,
        /// &lt;dashboard&gt;_&lt;datasource&gt;.ini and
        /// &lt;dashboard&gt;_&lt;datasource&gt;_descritivo.ini, overwriting any existing ones.
        /// Every "||" in the data source id becomes "_"; for example, "vendas||mes" on dashboard 3
        /// gives "3_vendas_mes.ini". Errors are logged and swallowed, and the result is null in
        /// every case.
        /// </summary>
        [HttpPost]
        public string SalvarQuerySqlDatasource([FromBody] Prop dados)
        {
            dynamic dataSourceIdSelected = dados.dataSourceIdSelected;
            dynamic dashboardIdSelected = dados.dashboardIdSelected;
            dynamic descritivo = dados.descritivo;
            dynamic query = dados.query;
            try
            {
                var path = mpath("") + "/datasources/" + Session("modulo"); ;
                path = path.Replace("/", "/");
                if (!Directory.Exists(path))
                {
                    CreateDirectory1(path);
                }
                string arquivoQuery = path + "/" + dashboardIdSelected + "_" + Strings.Replace(dataSourceIdSelected, "||", "_", 1, -1, CompareMethod.Binary) + ".ini";
                string arquivoDescritivo = path + "/" + dashboardIdSelected + "_" + Strings.Replace(dataSourceIdSelected, "||", "_", 1, -1, CompareMethod.Binary) + "_descritivo.ini";
                // The file names are built from request values, so both resolved paths must stay
                // under the module folder before anything is written.
                if (!IsInsideFolder(path, arquivoQuery) || !IsInsideFolder(path, arquivoDescritivo))
                {
                    return null;
                }
                StreamWriter sw = new StreamWriter(arquivoQuery, false);
                sw.WriteLine(query);
                sw.Close();
                StreamWriter sw1 = new StreamWriter(arquivoDescritivo, false);
                sw1.WriteLine(descritivo);
                sw1.Close();
            }
            catch (Exception err)
            {
                grava_log("Erro ao salvar", err.Message, "", 0);
            }
            return null;
        }


        /// <summary>
        /// Reads a data source's SQL text and description and returns them under the keys "value"
        /// and "ajuda". The query file is first looked up with the dashboard prefix; if that file
        /// does not exist, the unprefixed name is used instead. Any failure outside the description
        /// read is logged and the result is null.
        /// </summary>
        [HttpPost]
        public object ObterQuerySqlDatasource([FromBody] Prop dados)
        {
            dynamic dataSourceIdSelected = dados.dataSourceIdSelected;
            dynamic dashboardIdSelected = dados.dashboardIdSelected;
            try
            {
                var path = mpath("") + "/datasources/" + Session("modulo"); ;
                path = path.Replace("/", "/");
                string tt = "";
                string tt1 = dataSourceIdSelected.Replace("||", "_");
                string dq = dashboardIdSelected + "_";
                if (!System.IO.File.Exists(path + "/" + dq + tt1 + ".ini"))
                {
                    dq = "";
                }
                string arquivoQuery = path + "/" + dq + tt1 + ".ini";
                if (IsInsideFolder(path, arquivoQuery) && System.IO.File.Exists(arquivoQuery))
                {
                    System.IO.StreamReader oReader = new StreamReader(arquivoQuery, System.Text.Encoding.UTF8);
                    // Blank lines are dropped and the rest are trimmed and joined with "\n". For
                    // example, the lines "SELECT *", "" and "  FROM t " give "SELECT *\nFROM t".
                    while (oReader.Peek() != -1)
                    {
                        string m = oReader.ReadLine();
                        if (m.Replace("\n", "").Trim() != "")
                        {
                            if (tt != "")
                            {
                                tt = tt + "\n";
                            }
                            tt = tt + m.Trim();
                        }
                    }
                    oReader.Close();
                }
                string descr = "";
                // descritivo
                try
                {
                    // The description file name uses the data source id as received, without the
                    // "||" replacement. Each line it reads is returned with a leading space and a
                    // trailing "\n".
                    string arquivoDescritivo = path + "/" + dashboardIdSelected + "_" + dataSourceIdSelected + "_descritivo.ini";
                    if (IsInsideFolder(path, arquivoDescritivo) && System.IO.File.Exists(arquivoDescritivo))
                    {
                        System.IO.StreamReader d = new StreamReader(arquivoDescritivo, System.Text.Encoding.UTF8);
                        while (d.Peek() != -1)
                        {
                            descr = descr + " " + d.ReadLine() + "\n";
                        }
                        d.Close();
                    }
                }
                catch (Exception err)
                {
                    grava_log("Erro ao salvar", err.Message, "", 0);
                }
                Dictionary<string, string> oSvc = new Dictionary<string, string>
                {
                    { "value", tt},
                    { "ajuda", descr}
                };
                return oSvc;
            }
            catch (Exception err)
            {
                grava_log("Erro ao salvar", err.Message, "", 0);
            }
            return null;
        }

        /// <summary>
        /// Returns a data source's connection type and description. The id is cut at its first
        /// space, so "vendas sqlite" looks up the connection "vendas"; a space at index 0 causes no
        /// cut. The type comes from the first matching row of the conexoes table for the current
        /// company, lower-cased, and is "" when no row matches.
        /// </summary>
        [HttpPost]
        public ConnectionItemsDictionary ObtenhaTipoConexao([FromBody] Prop dados)
        {
            dynamic dataSourceIdSelected = dados.dataSourceIdSelected;
            dynamic dashboardIdSelected = dados.dashboardIdSelected;
            string lite = dataSourceIdSelected; 
            if (lite.IndexOf(" ") > 0)
            {
                lite = lite.Substring(0, lite.IndexOf(" "));
            }
            try
            {
                var w = new BaseController();
                var vempresa = ContextManager.GetValue("lempresa");
                string t = "";
                // Single quotes in the company and connection name are doubled before they are
                // placed inside the SQL string literals.
                var dtlite = w.ExecutaSQLDataTable("Select * from conexoes where empresa='" + (vempresa ?? "").Replace("'", "''") + "' and nome='" + (lite ?? "").Replace("'", "''") + "'", w.fconexaocon(), "sqlite", "", "", 0, null, "", false);
                if (dtlite != null)
                {
                    if (dtlite.Rows.Count > 0)
                    {
                        t = w.snull(dtlite.Rows[0]["tipo"], "");
                    }
                }

                string descr = "";
                // descritivo
                try
                {
                    // This description folder is built from mpathr() plus the company, not from
                    // the mpath("") folder used by SalvarQuerySqlDatasource.
                    var path = w.mpathr() + "/" + Session("lempresa") + "/datasources/" + Session("modulo")
;
                    path = path.Replace("/", "/");


                    string arquivoDescritivo = path + "/" + dashboardIdSelected + "_" + dataSourceIdSelected + "_descritivo.ini";
                    if (IsInsideFolder(path, arquivoDescritivo) && System.IO.File.Exists(arquivoDescritivo))
                    {
                        System.IO.StreamReader d = new StreamReader(arquivoDescritivo, System.Text.Encoding.UTF8);
                        while (d.Peek() != -1)
                        {
                            descr = descr + " " + d.ReadLine() + "\n";
                        }
                        d.Close();
                    }
                }
                catch (Exception err)
                {
                    w.grava_log("Erro ao salvar", err.Message, "", 0);
                }

                var oSvc = new ConnectionItemsDictionary();
                oSvc.Key = dataSourceIdSelected;
                oSvc.Value = t.ToLower();
                oSvc.Ajuda = descr;

                return oSvc;
            }
            catch (Exception err)
            {
                grava_log("Erro ao salvar", err.Message, "", 0);
            }
            return null;
        }



        /// <summary>
        /// Reports whether the exported data file for this user, module, dashboard and item exists
        /// in temp. If it does, the message gives its last write time as dd/MM/yyyy HH:mm in pt-BR.
        /// An item sent as "undefined" is treated as empty, matching the file name that IA builds.
        /// </summary>
        [HttpPost]
        public Retornor pegarIA([FromBody] Idados dados)
        {
            Retornor respo = new Retornor();
            dynamic itemname = dados.itemname;
            dynamic dashid = dados.dashid;
            if (itemname == "undefined")
            {
                itemname = "";
            }

            string login = Session("login") + "_" + Session("modulo") + "_" + dashid + "_" + itemname;


            var srcArquivo = mpathr() + "/temp/" + login + ".xlsx";

            if (System.IO.File.Exists(srcArquivo))
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(srcArquivo);

                string culturaDesejada = "pt-BR";
                System.Globalization.CultureInfo culturaInfoDesejada = new System.Globalization.CultureInfo(culturaDesejada);

                respo.status = true;
                respo.message = "Dados gerados em: " + fileInfo.LastWriteTime.ToString("dd/MM/yyyy HH:mm", culturaInfoDesejada);
                return respo;
            }
            else
            {
                respo.status = false;
                respo.message = "Atenção, dados não atualizados!";
                return respo;
            }
        }

        /// <summary>
        /// Answers a question through GetChatGPTResponseAsync_chatgpt, using a data file chosen
        /// from the request. The question is the text before the first "|" in dados.dados. An empty
        /// question returns an error before anything is logged or stored. The reply is HTML: line
        /// breaks become &lt;br/&gt; inside a label.
        /// </summary>
        [HttpPost]
        public async Task<Retornor> IA([FromBody] Idados dados)
        {
            string[] dado = dados.dados.Split("|");

            string login = Session("login");

            // Checked before any file is chosen, so an expired session gets a message and no
            // response call is made.
            if (string.IsNullOrEmpty(login))
            {
                string m1 = "<label class='radio-inline control-label'>Sessão expirou, faça login novamente! </label>";
                Retornor ret = new Retornor();
                ret.status = false;
                ret.result = m1;
                ret.resultpuro = "";
                ret.arquivo = "";
                ret.resultpuroimg = "";
                return ret;
            }


            var srcArquivo = mpathr() + "/temp";
            if (dados.itemname == "undefined")
            {
                dados.itemname = "";
            }

            // Source selection runs in order and later rules win. The default is the dashboard's
            // .xlsx in temp. With no dashboard, no item and calculated not "sim", it becomes the
            // web help text. dashid "x" uses the per-user module file in temp. arquivox "ia"
            // switches to the user's upload folder and a file name read from config.ini.
            string arquivon = Session("login") + "_" + Session("modulo") + "_" + dados.dashid + "_" + dados.itemname + ".xlsx";

            if (dados.dashid == "" && dados.itemname == "" && dados.calculated != "sim")
            {
                srcArquivo = mpathr() + "/ajuda";
                arquivon = "documentacao_web.txt";
            }
            

            if (dados.dashid == "x")
            {
              
                arquivon = Session("login") + "_" + Session("modulo") + ".xlsx";
            }

            if (dados.arquivox == "ia")
            { 
                srcArquivo = mpathr() + "/" + Session("lempresa") + "/upload/" + Session("lempresa") + "/" + Session("modulo") + "/" + Session("login");
                arquivon = cread(mpathr() + "/config.ini", Session("login") + "_" + Session("modulo") + "_" + Session("lempresa") + "_arquivo", "", 0);
            }


            string m = dado[0];
            Retornor respo = new Retornor();

            if (string.IsNullOrEmpty(m))
            {
                respo.status = false;
                respo.message = "Erro: Pergunte alguma coisa..";
                respo.result = "Erro: Pergunte alguma coisa..";
                return respo;
            }

            string message = "";
            string opt = fchatgpt();
            var whatsapp = snull(Session("whatsapp"), "");
            // Prompt history is keyed by the session's whatsapp value, or by the login when that
            // value is empty.
            if (whatsapp == "")
            {
                whatsapp = Session("login");
            }

            //Salvar as ulttimas perguntas do usuario em forma de pompt
            if (dados.historico != "nao") 
            {
                // The key ends in a yyyyMMddHHmmss timestamp, so it has one-second resolution;
                // skipped when historico is "nao".
                set_sqlite("prompt_" + whatsapp + "_" + DateTime.Now.ToString("yyyyMMddHHmmss"), m,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), dados.itemname);
            }
            
            grava_log("IA chatgpt", login, modulo, 0);
            respIA oSvc = await this.GetChatGPTResponseAsync_chatgpt(m, login, srcArquivo, arquivon, "", dados.prompts, dados.calculated, dados.itemname, "", false);

            string message1 = "";
            // When an image result is present, the plain-text result is shown instead of the
            // formatted one.
            if (string.IsNullOrEmpty(oSvc.resultpuroimg))
            {
                message1 = (oSvc.result).Replace("\n", "<br/>");
            }
            else
            {
                message1 = (oSvc.resultpuro).Replace("\n", "<br/>");
            }

            message = "<label class='radio-inline control-label'>" + message1.ToString() + " </label>";
            respo.status = oSvc.status;
            respo.result = message;
            respo.resultpuro = oSvc.resultpuro;
            respo.arquivo = oSvc.arquivo;
            respo.resultpuroimg = oSvc.resultpuroimg;
            return respo;
        }


        /// <summary>
        /// Runs a simple query described in JSON over a DataTable and returns the answer as text.
        /// An optional Filter first keeps only rows whose column text equals Filter.Equals. Action
        /// is matched case-insensitively, and a missing or unknown action returns a message.
        /// Errors, such as bad JSON or an unknown column, come back as an "Erro ao processar
        /// consulta" string rather than an exception.
        /// </summary>
        public static string ExecutarConsultaDataTable(string json, DataTable dt)
        {
            try
            {
                var instrução = JsonConvert.DeserializeObject<QueryInstruction>(json);
                if (instrução == null || string.IsNullOrEmpty(instrução.Table))
                    return "Instrução inválida.";

                var rows = dt.AsEnumerable();

                // Filtro
                if (instrução.Filter != null &&
                    !string.IsNullOrWhiteSpace(instrução.Filter.Column) &&
                    !string.IsNullOrWhiteSpace(instrução.Filter.Equals))
                {
                    rows = rows.Where(r => r[instrução.Filter.Column]?.ToString() == instrução.Filter.Equals);
                }

                // Verificação de métrica
                if (!string.IsNullOrEmpty(instrução.Metric) && !dt.Columns.Contains(instrução.Metric))
                    return $"Coluna métrica '{instrução.Metric}' não encontrada.";

                // Numbers are formatted as N2 in the current culture. sum counts null cells as 0,
                // while avg, min and max skip them; when no values remain, those three return a
                // fixed zero text.
                switch (instrução.Action?.ToLowerInvariant())
                {
                    case "sum":
                        double soma = rows.Sum(r => SafeDouble(r[instrução.Metric]));
                        return $"Soma: {soma:N2}";

                    case "avg":
                        var mediaVals = rows.Where(r => !r.IsNull(instrução.Metric)).Select(r => Convert.ToDouble(r[instrução.Metric]));
                        return mediaVals.Any() ? $"Média: {mediaVals.Average():N2}" : "Média: 0,00";

                    case "min":
                        var minVals = rows.Where(r => !r.IsNull(instrução.Metric)).Select(r => Convert.ToDouble(r[instrução.Metric]));
                        return minVals.Any() ? $"Mínimo: {minVals.Min():N2}" : "Mínimo: 0,00";

                    case "max":
                        var maxVals = rows.Where(r => !r.IsNull(instrução.Metric)).Select(r => Convert.ToDouble(r[instrução.Metric]));
                        return maxVals.Any() ? $"Máximo: {maxVals.Max():N2}" : "Máximo: 0,00";

                    case "count":
                        return $"Total de registros: {rows.Count()}";

                    // Groups rows by Column, sums Metric per group and keeps the largest groups,
                    // up to Limit or 3 by default. For example, rows (A,10), (B,5) and (A,7) give
                    // A with 17 first, then B with 5.
                    case "top":
                        if (string.IsNullOrEmpty(instrução.Column))
                            return "Coluna de agrupamento ausente para ação 'top'.";

                        var top = rows
                            .GroupBy(r => r[instrução.Column]?.ToString())
                            .Select(g => new
                            {
                                Nome = g.Key,
                                Total = g.Sum(r => SafeDouble(r[instrução.Metric]))
                            })
                            .OrderByDescending(x => x.Total)
                            .Take(instrução.Limit ?? 3)
                            .ToList();

                        var sb = new StringBuilder();
                        foreach (var item in top)
                            sb.AppendLine($"{item.Nome}: {item.Total:N2}");

                        return sb.ToString();

                    // The filter was already applied above; this action only prints every column
                    // of each remaining row, one row per line.
                    case "filter":
                        if (string.IsNullOrEmpty(instrução.Filter?.Column) || string.IsNullOrEmpty(instrução.Filter.Equals))
                            return "Filtro incompleto.";

                        var filtered = new StringBuilder();
                        foreach (var row in rows)
                        {
                            foreach (DataColumn col in dt.Columns)
                                filtered.Append($"{col.ColumnName}: {row[col]}  ");
                            filtered.AppendLine();
                        }

                        return filtered.Length > 0 ? filtered.ToString() : "Nenhum resultado encontrado.";

                    default:
                        return $"Ação '{instrução.Action}' não reconhecida.";
                }
            }
            catch (Exception ex)
            {
                return $"Erro ao processar consulta: {ex.Message}";
            }
        }

        /// <summary>
        /// True when file resolves to a location inside folder; an empty folder means the current
        /// directory. The separator appended to the base stops a sibling such as "/data/mod2/x"
        /// from matching the folder "/data/mod". GetFullPath resolves "..", so
        /// "/data/mod/../other.ini" becomes "/data/other.ini" and fails. The comparison is ordinal
        /// and case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(file).StartsWith(basePath, StringComparison.Ordinal);
        }

        private static double SafeDouble(object value)
        {
            return (value != DBNull.Value && value != null) ? Convert.ToDouble(value) : 0;
        }
        /// <summary>
        /// Unescapes JSON-style sequences, and the order of the replacements matters. Double
        /// backslashes are reduced before "\n" sequences are converted, so the text backslash,
        /// backslash, n first becomes backslash, n and then a real newline.
        /// </summary>
        private string FixJsonEscapedString(string raw)
        {
            return raw
                .Replace("\\\"", "\"")    // remove escapes
                .Replace("\\\\", "\\")    // barra invertida dupla
                .Replace("\\n", "\n")     // quebras de linha reais
                .Replace("\\r", "\r")     // retorno de carro real
                .Replace("\\t", "\t");    // tabulação real
        }

        /// <summary>
        /// Turns model-written LINQ text into a single line in which bracketed table names become
        /// lookups in _tables.
        /// </summary>
        private string SanitizeLinqCode(string raw)
        {
            // Remove blocos markdown e espaços extras
            raw = raw.Replace("```csharp", "").Replace("```", "").Trim();

            // Substitui quebras de linha por espaço (uma linha só)
            raw = Regex.Replace(raw, @"[\r\n]+", " ").Replace("\t", " ");

            // Substitui nomes de tabela por `_tables["nome"]`
            raw = Regex.Replace(raw,
                @"(?<=\s|\(|=)\s*\[(?!row)([^\[\]]+?)\]", // ignora [row]
                "_tables[\"$1\"]");

            // limpa duplicidades
            raw = raw.Replace("_tables_tables", "_tables");
            // A name already in quotes, such as ["Vendas"], ends up with doubled quotes after the
            // rewrite; this collapses them back to single quotes.
            raw = raw.Replace("\"\"", "\"");

            return raw.Trim();
        }





        /// <summary>
        /// Turns a flat JSON object into a two-column table with one row per top-level property;
        /// nested objects or arrays are stored as their JSON text. JObject.Parse throws when
        /// resultn is not a JSON object.
        /// </summary>
        public DataTable GetDataTable(string resultn)
        {
            var json = JObject.Parse(resultn);
            var dt = new DataTable();
            dt.Columns.Add("Property", typeof(string));
            dt.Columns.Add("Value", typeof(string));

            foreach (JProperty prop in json.Properties())
            {
                dt.Rows.Add(prop.Name, prop.Value.ToString());
            }
            return dt;
        }

        /// <summary>
        /// Returns every line of the &lt;idioma&gt;_global.ini file for the session language, read
        /// as UTF-8, or null when that file does not exist.
        /// </summary>
        [HttpGet]
        public string[] lertrad()
        {
            string ai = mpathr() + "/" + Session("idioma") + "_global.ini";
            if (System.IO.File.Exists(ai))
            {
                string[] dt = System.IO.File.ReadAllLines(ai, System.Text.Encoding.UTF8);
                return dt;
            }
            return null;
        }
        /// <summary>
        /// Flattens text to one line. "\r\n" is replaced first so it becomes a single space, not
        /// two. The double-space pass runs only once, so three spaces shrink to two rather than
        /// one.
        /// </summary>
        private string RemoveSpecialCharacters(string text)
        {
            text = text.Replace("\r\n", " ");
            text = text.Replace("\r", " ");
            text = text.Replace("\n", " ");
            text = text.Replace("\t", " ");
            text = text.Replace("  ", " ");
            return text;
        }

    }
}
