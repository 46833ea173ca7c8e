using TelleNo.Architecture.Web.Controllers;
using Hangfire;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using DevExpress.DashboardCommon;
using DevExpress.DashboardCommon.ViewerData;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.Excel;
using static Microsoft.VisualBasic.Strings;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class NotificacoesMetasDashboardJob : BaseController
    {
        /// <summary>
        /// Lê o arquivo XML do dashboard para encontrar o Caption de uma coluna
        /// </summary>
        /// <param name="path">Caminho base dos dashboards</param>
        /// <param name="dashboardId">ID do dashboard (ex: "55_9_1")</param>
        /// <param name="componentId">ComponentId da tabela</param>
        /// <param name="dataMember">DataMember (nome da coluna)</param>
        /// <returns>Caption da coluna ou dataMember se não encontrar</returns>
        private string ObtenhaCaptionColuna(string path, string dashboardId, string componentId, string dataMember)
        {
            // Constrói o caminho do arquivo XML
            string xmlPath = path + "/" + dashboardId + ".xml";
            // Carrega o XML
            XDocument xml = XDocument.Load(xmlPath);
            
            // Procura pelo Tab com ComponentName igual ao componentId
            // O ComponentId na query é o nome do tab (ex: "Painel de Coloração x Gel")
            XElement tab = xml.Descendants("Items").Elements().FirstOrDefault(t => t.Attribute("ComponentName")?.Value == componentId);
            
            // The lookup scans the direct children of every `Items` element in the document and
            // uses the first one whose ComponentName matches. A missing or malformed XML file is
            // not caught here, so XDocument.Load throws to the caller.
            if (tab == null)
            {
                return dataMember; // Se não encontrar o tab, retorna o dataMember original
            }

            // Procura pelo DataItems dentro do Tab
            string defaultId = tab.Descendants("DataItems").Elements().FirstOrDefault(d => d.Attribute("DataMember")?.Value == dataMember)?
                .Attribute("DefaultId")?.Value;

            // A tab without a DataItem for this dataMember, or whose item has no DefaultId
            // attribute, falls back the same way.
            if (defaultId == null)
            {
                return dataMember; // Se não encontrar o DataItems, retorna o dataMember original
            }

            // Procura pelo DataItem que tem o DefaultId correspondente
            XElement dataItem = tab.Descendants()
                .FirstOrDefault(d => d.Attribute("DefaultId")?.Value == defaultId);
            
            // Matches any descendant that has a DefaultId attribute equal to the one found
            // above, then reads its Name attribute.
            string captionReal = dataItem?.Attribute("Name")?.Value;
            
            // Example: DataMember "Valor" with DefaultId "DataItem0" resolves to the Name of the
            // first element with DefaultId "DataItem0" in document order, so a Name of "Total"
            // returns "Total". The match can be the same DataItem found above. If that element has
            // no Name, "Valor" is returned.
            return captionReal ?? dataMember; // Retorna o Caption ou o dataMember se não encontrar
        }

        /// <summary>
        /// Turns null into an empty string and anything else into its ToString(). It differs from
        /// the inherited two-argument `snull` used elsewhere in this class.
        /// </summary>
        private static string SNull(object v)
        {
            return v?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Builds a table whose first row holds the axis dimension names followed by every measure
        /// name of the item. Each following row covers one axis point: its dimension values, then
        /// one "raw|display" cell per measure. Example: dimension "Cliente" and measure "Vendas"
        /// give [["Cliente","Vendas"],["ACME","1500|1,500"]]. The method returns null when the axis
        /// is missing, when there are no headers, or when an exception escapes the per-cell
        /// handlers.
        /// </summary>
        private List<List<string>> GetOneDimensionData(MultiDimensionalData itemData, string axisName)
        {
            try
            {
                // Handling the different Axis types
                List<List<string>> result = new List<List<string>>();
                List<string> headerItemData = new List<string>();
                // Get a specific axis by axis name
                DataAxis itemAxis = itemData.GetAxis(axisName);
                // GetAxis can return null for an axis name the item does not have; the result is
                // logged and the method returns null instead of throwing.
                if (itemAxis == null)
                {
                    grava_log_job("GetOneDimensionData", "axis null", axisName);
                    return null;
                }
                // Get all axis dimentions
                DimensionDescriptorCollection dimensionDescriptors = itemAxis.Dimensions;
                // Get all measures used in the item
                MeasureDescriptorCollection measuresDescriptors = itemData.GetMeasures();

                // Null descriptors are skipped here and again when rows are built, so each data
                // row keeps the same column order and width as this header row.
                foreach (DimensionDescriptor dimensionDescriptor in dimensionDescriptors)
                {
                    if (dimensionDescriptor != null)
                    {
                        headerItemData.Add(dimensionDescriptor.Name);
                    }
                }

                foreach (MeasureDescriptor measureDescriptor in measuresDescriptors)
                {
                    if (measureDescriptor != null)
                    {
                        headerItemData.Add(measureDescriptor.Name);
                    }
                }

                // This is reached only when the axis has no dimensions and the item has no
                // measures.
                if (headerItemData.Count == 0)
                {
                    grava_log_job("GetOneDimensionData", "headers empty", axisName);
                    return null;
                }

                result.Add(headerItemData);

                // When the axis has no points, its root point is used instead, so the table still
                // gets one row covering the whole axis rather than ending with only a header.
                var points = itemAxis.GetPoints().ToList();
                if (points.Count == 0)
                {
                    points.Add(itemAxis.RootPoint);
                    grava_log_job("GetOneDimensionData", "sem axis points; usando RootPoint", axisName);
                }
                grava_log_job("axis point", points.Count.ToString(), "headers count: " + headerItemData.Count);
                foreach (AxisPoint axisPoint in points) 
                {
                    List<string> listData = new List<string>();
                    foreach (DimensionDescriptor dimensionDescriptor in dimensionDescriptors)
                    {
                        if (dimensionDescriptor != null)
                        {
                            try
                            {
                                // A dimension value that throws becomes an empty cell, so the row
                                // does not lose a column and the following measure cells stay
                                // aligned with the header.
                                listData.Add(SNull(axisPoint.GetDimensionValue(dimensionDescriptor)?.Value));
                            }
                            catch (Exception exep)
                            {
                                grava_log_job("Erro custom dimen", exep.Message);
                                listData.Add("");
                            }
                        }
                    }

                    // The slice narrows the item data to this axis point, so GetValue below
                    // returns the measure for that point and not for the whole item.
                    MultiDimensionalData pointData = itemData.GetSlice(axisPoint);
                    // With no measures, the row holds only dimension cells, matching a header made
                    // only of dimension names.
                    if (measuresDescriptors.Count > 0)
                    {

                        foreach (MeasureDescriptor measureDescriptor in measuresDescriptors)
                        {
                            try
                            {
                                MeasureValue value = pointData.GetValue(measureDescriptor);
                                // A null measure at a point stays empty: the root slice holds the
                                // total of the whole axis, not the point's own value.
                                string rawValue = value?.Value?.ToString() ?? "";
                                // When there is no DisplayText, the raw value is used for both
                                // halves, e.g. "42|42".
                                string displayValue = value?.DisplayText ?? rawValue;
                                grava_log_job("measure value", rawValue, displayValue);
                                // Both forms go into one cell separated by a pipe; a null
                                // MeasureValue produces "|".
                                listData.Add(rawValue + "|" + displayValue);
                            }
                            catch (Exception exep)
                            {
                                grava_log_job("Erro custom value", exep.Message);
                                // A failing measure still adds a cell ("|", both halves empty), so
                                // later measures stay under the right header.
                                listData.Add("|");
                            }
                        }
                    }
                    result.Add(listData);
                }

                return result;
            }
            catch (Exception exep)
            {
                // Any failure outside the per-cell handlers, such as in GetMeasures or GetPoints,
                // is logged and ends in the null return below.
                grava_log_job("Erro getone dimen", exep.Message);
            }
            return null;
        }

        /// <summary>
        /// Adds the two template TEXT columns to the `empresas` table on the company SQLite
        /// connection. Each ALTER has its own try, so a failure on the first column does not skip
        /// the second.
        /// </summary>
        private void GarantirColunasTemplate()
        {
            // The flag is set after both attempts whether or not they succeeded, so later calls
            // return here at once without retrying.
            if (_colunasTemplateGarantidas) return;
            // Idempotente — duplicate column errors são capturados via exceção sqlite.
            try
            {
                rodascalar("ALTER TABLE empresas ADD COLUMN metaTemplateAlerta TEXT", fconexaoemp(), "sqlite");
            }
            catch { /* coluna já existe ou erro de timing — segue sem template dessa vez */ }
            try
            {
                rodascalar("ALTER TABLE empresas ADD COLUMN metaTemplateIdioma TEXT", fconexaoemp(), "sqlite");
            }
            catch { }
            _colunasTemplateGarantidas = true;
        }

        /// <summary>
        /// Builds the WhatsApp settings for one company in three layers: global config.ini values,
        /// then per-provider overrides from the `empresas` row, then the template name and language
        /// columns. Values not found in any layer keep whatever the new ConfigWhatsEmpresa starts
        /// with.
        /// </summary>
        private ConfigWhatsEmpresa CarregarConfigWhatsEmpresa(string empresa)
        {
            var cfg = new ConfigWhatsEmpresa();

            // Base: config.ini (global)
            cfg.Tipo = Trim(decifrar(cread(mpathr() + "/config.ini", "ddltipoIntegracaoWhatsApp", "", 0), false, false, ""));
            cfg.ZapiUrl = Trim(decifrar(cread(mpathr() + "/config.ini", "zapiUrl", "", 0), false, false, ""));
            cfg.ZapiClientToken = Trim(decifrar(cread(mpathr() + "/config.ini", "zapiClientToken", "", 0), false, false, ""));
            cfg.ZapiInstanceId = Trim(decifrar(cread(mpathr() + "/config.ini", "zapiInstanceId", "", 0), false, false, ""));
            cfg.ZapiInstanceToken = Trim(decifrar(cread(mpathr() + "/config.ini", "zapiInstanceToken", "", 0), false, false, ""));
            cfg.MetaPhoneNumberId = snull(cread(mpathr() + "/config.ini", "metaPhoneNumberId", "", 0), "");
            cfg.MetaAccessToken = snull(cread(mpathr() + "/config.ini", "metaAccessToken", "", 0), "");
            string mv = snull(cread(mpathr() + "/config.ini", "metaApiVersion", "", 0), "");
            // Empty ini values do not overwrite the object's starting values for API version,
            // template and language.
            if (!string.IsNullOrEmpty(mv)) cfg.MetaApiVersion = mv;
            string tpl = snull(cread(mpathr() + "/config.ini", "metaTemplateAlerta", "", 0), "");
            if (!string.IsNullOrEmpty(tpl)) cfg.MetaTemplateAlerta = tpl;
            string tplIdioma = snull(cread(mpathr() + "/config.ini", "metaTemplateIdioma", "", 0), "");
            if (!string.IsNullOrEmpty(tplIdioma)) cfg.MetaTemplateIdioma = tplIdioma;
            string forcarTpl = Trim(snull(cread(mpathr() + "/config.ini", "metaForcarTemplateAlerta", "", 0), ""));
            // Forcing is turned on only by the text "true" in any letter case; any other value,
            // including empty, leaves it off.
            cfg.MetaForcarTemplate = string.Equals(forcarTpl, "true", StringComparison.OrdinalIgnoreCase);
            cfg.UazapiUrl = snull(cread(mpathr() + "/config.ini", "uazapiUrl", "", 0), "");
            cfg.UazapiInstanceToken = snull(cread(mpathr() + "/config.ini", "uazapiInstanceToken", "", 0), "");

            try
            {
                // The company name goes through SqlAgente before it is placed in the query text;
                // LIMIT 1 keeps only the first matching row.
                string sqlEmp = "SELECT tipoIntegracaoWhatsApp, zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken,\r\n                         metaPhoneNumberId, metaAccessToken, metaApiVersion, uazapiUrl, uazapiInstanceToken\r\n                  FROM empresas WHERE empresa='" + SqlAgente(empresa) + "' LIMIT 1";
                DataTable dtEmp = ExecutaSQLDataTable(sqlEmp, fconexaoemp(), "sqlite", "", "", 0, null, "", false);
                if (dtEmp != null && dtEmp.Rows.Count > 0)
                {
                    DataRow r = dtEmp.Rows[0];
                    string t = Trim(snull(r["tipoIntegracaoWhatsApp"], ""));
                    // A blank or whitespace-only type in the row keeps the ini type.
                    if (!string.IsNullOrWhiteSpace(t)) cfg.Tipo = t;
                    // Each provider's values are replaced as a group when its key field is
                    // non-empty. For example, a row with zapiUrl set but no zapiClientToken blanks
                    // the ini token, and EnviarTextoWhats then reports the Z-API configuration as
                    // incomplete.
                    if (!string.IsNullOrEmpty(snull(r["zapiUrl"], "")))
                    {
                        cfg.ZapiUrl = snull(r["zapiUrl"], "");
                        cfg.ZapiInstanceId = snull(r["zapiInstanceId"], "");
                        cfg.ZapiInstanceToken = snull(r["zapiInstanceToken"], "");
                        cfg.ZapiClientToken = snull(r["zapiClientToken"], "");
                    }
                    if (!string.IsNullOrEmpty(snull(r["metaPhoneNumberId"], "")))
                    {
                        cfg.MetaPhoneNumberId = snull(r["metaPhoneNumberId"], "");
                        cfg.MetaAccessToken = snull(r["metaAccessToken"], "");
                        // The API version is overridden only when the row has one, even when the
                        // phone id and token were replaced.
                        string ver = snull(r["metaApiVersion"], "");
                        if (!string.IsNullOrEmpty(ver)) cfg.MetaApiVersion = ver;
                    }
                    if (!string.IsNullOrEmpty(snull(r["uazapiUrl"], "")))
                    {
                        cfg.UazapiUrl = snull(r["uazapiUrl"], "");
                        cfg.UazapiInstanceToken = snull(r["uazapiInstanceToken"], "");
                    }
                }
            }
            catch (Exception exEmp) { grava_log_job("Erro config WhatsApp unificada", exEmp.Message, empresa); }

            // Template Meta e idioma agora vivem em coluna própria de empresas
            GarantirColunasTemplate();
            // The template columns are read in a separate query after GarantirColunasTemplate, so
            // an error here (for example, the columns being absent) is logged without losing the
            // provider values loaded above.
            try
            {
                string sqlTpl = "SELECT metaTemplateAlerta, metaTemplateIdioma\r\n                  FROM empresas WHERE empresa='" + SqlAgente(empresa) + "' LIMIT 1";
                DataTable dtTpl = ExecutaSQLDataTable(sqlTpl, fconexaoemp(), "sqlite", "", "", 0, null, "", false);
                if (dtTpl != null && dtTpl.Rows.Count > 0)
                {
                    string t = Trim(snull(dtTpl.Rows[0]["metaTemplateAlerta"], ""));
                    // Trimmed, non-empty values override the ini template and language; empty
                    // columns keep them.
                    if (!string.IsNullOrEmpty(t)) cfg.MetaTemplateAlerta = t;
                    string tIdioma = Trim(snull(dtTpl.Rows[0]["metaTemplateIdioma"], ""));
                    if (!string.IsNullOrEmpty(tIdioma)) cfg.MetaTemplateIdioma = tIdioma;
                }
            }
            catch (Exception exTpl) { grava_log_job("Erro config template WhatsApp", exTpl.Message, empresa); }

            return cfg;
        }

        // Envio de mensagem de texto via WhatsApp (suporta Meta Cloud API, Z-API e UazAPI conforme config).
        // Retorna string vazia em caso de sucesso; mensagem de erro em caso de falha.
        private string EnviarTextoWhats(ConfigWhatsEmpresa cfg, string telefone, string mensagem, string empresa)
        {
            // Any exception in this method, including a null phone number, a timeout or a network
            // error, ends in the final catch and comes back as "Erro: ..." text. Callers therefore
            // only need to test for the empty string.
            try
            {
                // The length check counts every character, with no digit filtering: a 10- or
                // 11-character number gets "55" prepended, while a 12-character or longer one is
                // sent unchanged.
                string numer = (telefone.Length <= 11 ? "55" : "") + telefone;
                // One client is created per send with a one-minute timeout and is passed to
                // EnviarTemplateMeta, so the template fallback reuses it inside the same using
                // block.
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) })
                {
                    // The type is compared to three names ignoring case; an empty or unrecognised
                    // type reaches the final else branch.
                    if (string.Equals(cfg.Tipo, "ZAPI", StringComparison.OrdinalIgnoreCase))
                    {
                        // All four Z-API values are required; the instance id and instance token
                        // go into the URL path and the client token into a header.
                        if (string.IsNullOrEmpty(cfg.ZapiUrl) || string.IsNullOrEmpty(cfg.ZapiInstanceId) || string.IsNullOrEmpty(cfg.ZapiInstanceToken) || string.IsNullOrEmpty(cfg.ZapiClientToken))
                            return "Configuração Z-API incompleta";
                        string urlZapi = $"{cfg.ZapiUrl}/instances/{cfg.ZapiInstanceId}/token/{cfg.ZapiInstanceToken}/send-text";
                        string jsonZapi = System.Text.Json.JsonSerializer.Serialize(new { phone = numer, message = mensagem });
                        using (var reqZapi = new HttpRequestMessage(HttpMethod.Post, urlZapi))
                        {
                            reqZapi.Headers.Add("Client-Token", cfg.ZapiClientToken);
                            reqZapi.Content = new StringContent(jsonZapi, System.Text.Encoding.UTF8, "application/json");
                            using (var respZapi = client.SendAsync(reqZapi).GetAwaiter().GetResult())
                            {
                                var contentZapi = respZapi.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                // On an HTTP error the provider's response body is returned after
                                // a fixed prefix; on success the body is read but not used.
                                if (!respZapi.IsSuccessStatusCode)
                                {
                                    grava_log_job("Erro Z-API - envio unificado", respZapi.StatusCode.ToString(), contentZapi);
                                    return "Erro Z-API: " + contentZapi;
                                }
                                return "";
                            }
                        }
                    }
                    else if (string.Equals(cfg.Tipo, "Meta", StringComparison.OrdinalIgnoreCase))
                    {
                        // Both the phone number id and the access token are required before either
                        // the text or the template path can run.
                        if (string.IsNullOrEmpty(cfg.MetaPhoneNumberId) || string.IsNullOrEmpty(cfg.MetaAccessToken))
                            return "Configuração Meta incompleta (Phone Number ID / Access Token)";

                        // Escape hatch: se a configuração força template, vai direto pra ele
                        if (cfg.MetaForcarTemplate)
                        {
                            grava_log_job("Meta forçando template (metaForcarTemplateAlerta)", cfg.MetaTemplateAlerta, numer);
                            // When the template is forced, no free-text request is attempted at
                            // all.
                            return EnviarTemplateMeta(cfg, client, numer, mensagem, empresa);
                        }

                        // The API version comes from the configuration layers and the phone number
                        // id is part of the path; the token is sent as a Bearer header.
                        string urlMeta = $"https://graph.facebook.com/{cfg.MetaApiVersion}/{cfg.MetaPhoneNumberId}/messages";
                        string jsonMeta = System.Text.Json.JsonSerializer.Serialize(new
                        {
                            messaging_product = "whatsapp",
                            to = numer,
                            type = "text",
                            text = new { body = mensagem }
                        });
                        using (var reqMeta = new HttpRequestMessage(HttpMethod.Post, urlMeta))
                        {
                            reqMeta.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cfg.MetaAccessToken);
                            reqMeta.Content = new StringContent(jsonMeta, System.Text.Encoding.UTF8, "application/json");
                            using (var respMeta = client.SendAsync(reqMeta).GetAwaiter().GetResult())
                            {
                                var contentMeta = respMeta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                if (!respMeta.IsSuccessStatusCode)
                                {
                                    // 131047 = "Customer has not connected to our app" — janela 24h fechada.
                                    // Fallback automático pra template (utility) para o disparo funcionar.
                                    int codigoMeta = TelleNo.Services.MetaWhatsService.ExtrairCodigoErroMeta(contentMeta);
                                    // Any other error code is logged and turned into a message by
                                    // TraduzirErroMeta, which also receives the template name.
                                    if (codigoMeta == 131047)
                                    {
                                        grava_log_job("Meta janela 24h fechada - fallback p/ template", cfg.MetaTemplateAlerta, numer);
                                        return EnviarTemplateMeta(cfg, client, numer, mensagem, empresa);
                                    }
                                    grava_log_job("Erro Meta API - envio unificado", respMeta.StatusCode.ToString(), contentMeta);
                                    return TelleNo.Services.MetaWhatsService.TraduzirErroMeta(codigoMeta, cfg.MetaTemplateAlerta, contentMeta);
                                }
                                // Captura message_id + registra job pendente pro consumidor de webhook (sucesso/falha).
                                try { TelleNo.Services.MetaStatusStore.RegistrarEnvioDeResposta(fconexaowhats(), contentMeta, empresa, numer, "alerta", "texto", mensagem, (a, b, c) => grava_log_job(a, b, c)); }
                                catch { }
                                // A successful send returns empty even if recording the message id
                                // fails, because that call's errors are swallowed.
                                return "";
                            }
                        }
                    }
                    else if (string.Equals(cfg.Tipo, "UazAPI", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(cfg.UazapiUrl) || string.IsNullOrEmpty(cfg.UazapiInstanceToken))
                            return "Configuração UazAPI incompleta";
                        // Trailing slashes are removed from the base URL so the path is joined
                        // with exactly one slash.
                        string urlUaz = cfg.UazapiUrl.TrimEnd('/') + "/send/text";
                        string jsonUaz = System.Text.Json.JsonSerializer.Serialize(new { number = numer, text = mensagem, linkPreview = false, replyid = "", mentions = "", readchat = true, delay = 0 });
                        using (var reqUaz = new HttpRequestMessage(HttpMethod.Post, urlUaz))
                        {
                            reqUaz.Headers.Add("token", cfg.UazapiInstanceToken);
                            // The instance token travels in a `token` header; the body turns off
                            // link preview and sets no delay.
                            reqUaz.Headers.Add("convert", "true");
                            reqUaz.Content = new StringContent(jsonUaz, System.Text.Encoding.UTF8, "application/json");
                            using (var respUaz = client.SendAsync(reqUaz).GetAwaiter().GetResult())
                            {
                                var contentUaz = respUaz.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                if (!respUaz.IsSuccessStatusCode)
                                {
                                    grava_log_job("Erro UazAPI - envio unificado", respUaz.StatusCode.ToString(), contentUaz);
                                    return "Erro UazAPI: " + contentUaz;
                                }
                                return "";
                            }
                        }
                    }
                    else
                    {
                        // An unsupported type is logged with the company and returned as an error
                        // without sending anything.
                        grava_log_job("Tipo de integração WhatsApp desconhecido (unificado)", cfg.Tipo, empresa);
                        return "Tipo de integração WhatsApp não suportado: " + cfg.Tipo;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is logged with the company and returned after an "Erro: "
                // prefix.
                grava_log_job("Erro envio WhatsApp unificado", ex.Message, empresa);
                return "Erro: " + ex.Message;
            }
        }

        /// <summary>
        /// Envia usando template aprovado do catálogo Meta — necessário quando a janela
        /// de 24h está fechada (janela só reabre com resposta inbound do cliente).
        /// </summary>
        private string EnviarTemplateMeta(ConfigWhatsEmpresa cfg, HttpClient client, string numero, string mensagem, string empresa)
        {
            // Waits synchronously for the shared template service, using the template name and
            // language loaded by CarregarConfigWhatsEmpresa. A failed result returns its error
            // text, and a success is recorded in the status store as a "template" alert.
            // Exceptions become "Erro: ..." text, following the same contract as EnviarTextoWhats.
            try
            {
                TelleNo.Services.MetaResultado r = TelleNo.Services.MetaWhatsService.EnviarTemplateAsync(
                    cfg.MetaApiVersion,
                    cfg.MetaPhoneNumberId,
                    cfg.MetaAccessToken,
                    cfg.MetaTemplateAlerta,
                    cfg.MetaTemplateIdioma,
                    numero,
                    mensagem,
                    client,
                    false).GetAwaiter().GetResult();
                if (!r.Ok)
                {
                    grava_log_job("Erro Meta API - template", "codigo " + r.Codigo + " - " + r.Erro, r.Conteudo);
                    return r.Erro;
                }
                grava_log_job("Sucesso Meta API - template", cfg.MetaTemplateAlerta, numero);
                try { TelleNo.Services.MetaStatusStore.RegistrarEnvioDeResposta(fconexaowhats(), r.Conteudo, empresa, numero, "alerta", "template", mensagem, (a, b, c) => grava_log_job(a, b, c)); }
                catch { }
                return "";
            }
            catch (Exception ex)
            {
                grava_log_job("Exceção Meta API - template", ex.Message, numero);
                return "Erro: " + ex.Message;
            }
        }

        /// <summary>
        /// Resolve planilhas do Google Drive (CSV/XLSX) no fluxo de alerta.
        /// O import de dashboard chama PreencherExcelGoogleDrive via BeforeFillEventHandlerWeb;
        /// o alerta via Hangfire/headless precisa do mesmo handler, senão o Excel do Drive
        /// falha com "dataStream cannot be null" ao salvar a aba sem snapshot.
        /// </summary>
        private void PreencherExcelGoogleDrive(ExcelDataSourceBeforeFillWebEventArgs args, string empresa)
        {
            // This flag decides how an error is handled. Before a token is requested, errors are
            // only logged and the data source keeps its original FileName. After that point,
            // FileName is cleared and the exception is thrown again.
            bool tokenFoiObtido = false;
            try
            {
                string fileName = args.FileName;
                // A name is treated as a Drive file id only when it is non-blank, is not an
                // existing local file, and contains no slash, backslash or dot. For example,
                // "vendas.xlsx" is left alone, while a bare id is downloaded.
                if (string.IsNullOrWhiteSpace(fileName)) return;
                if (System.IO.File.Exists(fileName)) return;
                if (fileName.Contains("/") || fileName.Contains("\\") || fileName.Contains(".")) return;

                // The Google client id, secret and redirect URI are read per company from that
                // company's own ini file under the TXTs folder.
                string pathEmp = mpathr() + "/" + empresa + "/TXTs/config_" + empresa + ".ini";
                string clientId = decifrar(cread(pathEmp, "google-clientid", "", 0), false, false, "");
                string clientSecret = decifrar(cread(pathEmp, "google-clientsecret", "", 0), false, false, "");
                string redirectUri = decifrar(cread(pathEmp, "google-urlredirect", "", 0), false, false, "");

                // Without a client id and secret, the event is logged and the data source is left
                // unchanged.
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                {
                    TelleNo.Architecture.Web.Services.GoogleTokenService.Log("sem_config_google_alerta", empresa,
                        "datasource=" + args.DataSourceName + " filename=" + fileName);
                    return;
                }

                // The flag is set before GetAccessToken is called, so a failure in getting the
                // token also leads to the throw path.
                tokenFoiObtido = true;
                string accessToken = TelleNo.Architecture.Web.Services.GoogleTokenService.GetAccessToken(empresa, clientId, clientSecret, redirectUri, false);
                var clientInfo = TelleNo.Architecture.Web.Services.GoogleTokenService.BuildClientInfo(clientId, clientSecret, redirectUri, "");
                // The downloaded stream replaces the file name, and the stream is always declared
                // as Xlsx. Setting FileName to null makes the data source read from the stream
                // instead of from a path.
                args.Stream = BaixarPlanilhaGoogleAlerta(empresa, clientInfo, accessToken, fileName, clientId, clientSecret, redirectUri);
                args.StreamDocumentFormat = ExcelDocumentFormat.Xlsx;
                args.FileName = null;
            }
            catch (Exception ex)
            {
                TelleNo.Architecture.Web.Services.GoogleTokenService.Log("erro_before_fill_alerta", empresa,
                    "datasource=" + args.DataSourceName + " " + ex);
                // Errors from reading the configuration are only logged, so filling continues with
                // the original arguments.
                if (!tokenFoiObtido) return;

                // Sem data source exigente, falha explícita é melhor que export com célula quebrada.
                args.FileName = null;
                grava_log_job("erro google drive no alerta", args.DataSourceName, ex.Message);
                // The bare throw keeps the original stack trace so the failure reaches the alert
                // job.
                throw;
            }
        }

        /// <summary>
        /// Google invalida access_token antes do expires_in em alguns pontos.
        /// Se o download acabou de passar pelo GetAccessToken, uma recusa 401 força um refresh.
        /// </summary>
        private Stream BaixarPlanilhaGoogleAlerta(string empresa, global::GoogleApi.ClientAuthenticationInfo clientInfo, string accessToken, string fileId, string clientId, string clientSecret, string redirectUri)
        {
            // The first attempt uses the token it was given. If the exception message suggests a
            // refused token, the method asks GetAccessToken again with the last argument true and
            // retries once. Other errors, and any failure of the retry, propagate to
            // PreencherExcelGoogleDrive.
            try
            {
                using (var googleSvc = new global::GoogleApi.GoogleSheetsService(clientInfo, accessToken))
                {
                    return googleSvc.GetFileStream(fileId);
                }
            }
            catch (Exception ex)
            {
                // The "401" test is a plain substring match and is case-sensitive; the other two
                // phrases are matched ignoring case.
                bool tokenRecusado = ex.Message.Contains("401")
                    || ex.Message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message.IndexOf("invalid credentials", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!tokenRecusado) throw;

                TelleNo.Architecture.Web.Services.GoogleTokenService.Log("retry_download_alerta", empresa,
                    "token recusado no download: " + ex.Message);
                string accessTokenNovo = TelleNo.Architecture.Web.Services.GoogleTokenService.GetAccessToken(
                    empresa, clientId, clientSecret, redirectUri, true);
                using (var googleSvc = new global::GoogleApi.GoogleSheetsService(clientInfo, accessTokenNovo))
                {
                    return googleSvc.GetFileStream(fileId);
                }
            }
        }
    }


}
