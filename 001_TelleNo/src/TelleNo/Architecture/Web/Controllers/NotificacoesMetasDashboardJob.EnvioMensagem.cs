/*
 * Sends goal-notification messages and turns DevExpress dashboard data into string grids, with
 * small helpers for URLs, files, locks and recipient lists. SendMessage builds the recipient list
 * from the usuarios table, optionally resolves recipients through TelegramDelivery, then sends
 * WhatsApp either straight to a Z-API endpoint or through CarregarConfigWhatsEmpresa and
 * EnviarTextoWhats, and finally hands the same list to EnviarDashboardUsuario for e-mail. Failures
 * collect in one list that decides the JSON result. GetTwoDimensionsData relies on GetAxisData and
 * GetPointValue to lay out header rows and data rows. The instance field gempresa, not the company
 * argument, picks the company in every lookup, so it must be set before SendMessage runs.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Data;
using System.Data.SQLite;
namespace TelleNo.Architecture.Web.Controllers;

public partial class NotificacoesMetasDashboardJob : TelleNo.Architecture.Web.Controllers.BaseController
{
    /// <summary>
    /// Keys are compared case-insensitively, so "Admin" and "admin" share one set.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> perfisUsuariosAlertas =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// vwhatsapp holds ';'-separated entries, each "login" or "value,savedName[,email]"; metaopcoes
    /// picks the channels: empty, "whats", "whatsemail", "telegram", "telegramemail" or "email".
    /// The result is success false with every collected error joined by " | ", or success true. A
    /// Z-API exception instead returns at once with only that error.
    /// </summary>
    private async System.Threading.Tasks.Task<Microsoft.AspNetCore.Mvc.ActionResult> SendMessage(string condition, string vwhatsapp, string message, string company, string moduleAux, string dashboardId, string componentId, string metaopcoes, System.Collections.Generic.List<string> filesPath, string sessao, string tokenfree, string mensagemEmail = null, string assuntoEmail = null)
    {
        // Filled by Telegram failures, Z-API non-success statuses and provider errors from
        // EnviarTextoWhats. Exceptions caught by the outer handler are only logged and never reach
        // this list.
        var errosEnvioWhats = new System.Collections.Generic.List<string>();
        try
        {
            string qusuarios = vwhatsapp;
            // A null vwhatsapp throws here and lands in the outer catch, which only logs. An empty
            // string yields one empty entry, which is then looked up as the login ''.
            string[] usuarios = qusuarios.Split(';');
            grava_log_job("whats enviar", vwhatsapp, "", 0);

            var listaUsuarios = new System.Collections.Generic.List<ListaUsuario>();

            foreach (var usuario in usuarios)
            {
                string usuarioTemp = "";
                // The first field is tried as a login. For "11988887777,op1,op1mail", the fields
                // are a number, a saved name and an e-mail.
                string[] parametros = usuario.Split(',');
                usuarioTemp = parametros[0].Trim();

                // A row found for this login under gempresa supplies its whatsapp and email
                // columns. Quotes are doubled so that a name containing ' stays inside the
                // literal.
                string sql = "Select * from usuarios where usuario='" + usuarioTemp.Replace("'", "''") + "' and empresa='" + (gempresa ?? "").Replace("'", "''") + "'";
                DataTable dt = ExecutaSQLDataTable(sql, fconexaou(), "sqlite", "", "", 0, null, "", false);
                if (dt != null && dt.Rows.Count > 0)
                {
                    listaUsuarios.Add(new ListaUsuario
                    {
                        Nome = usuarioTemp,
                        Whatsapp = snull(dt.Rows[0]["whatsapp"], ""),
                        Email = snull(dt.Rows[0]["email"], "")
                    });
                }
                else if (parametros.Length > 1)
                {
                    // The first field is not a known login, so the second field is tried as a
                    // login. If that also fails, the first field becomes the WhatsApp number and
                    // the third field, if any, the e-mail. A single-field entry with no matching
                    // row is dropped.
                    var nomeSalvo = parametros[1].Trim();
                    var dtSalvo = ExecutaSQLDataTable("Select * from usuarios where usuario='" + nomeSalvo.Replace("'", "''") + "' and empresa='" + gempresa.Replace("'", "''") + "'", fconexaou(), "sqlite", "", "", 0, null, "", false);
                    if (dtSalvo != null && dtSalvo.Rows.Count > 0)
                    {
                        listaUsuarios.Add(new ListaUsuario
                        {
                            Nome = nomeSalvo,
                            Whatsapp = snull(dtSalvo.Rows[0]["whatsapp"], ""),
                            Email = snull(dtSalvo.Rows[0]["email"], "")
                        });
                    }
                    else
                    {
                        listaUsuarios.Add(new ListaUsuario
                        {
                            Nome = nomeSalvo,
                            Whatsapp = usuarioTemp,
                            Email = parametros.Length > 2 ? parametros[2].Trim() : ""
                        });
                    }
                }
            }

            foreach (var currentWhatsapp in listaUsuarios)
            {
                // For the telegram modes the name is prefixed with "telegram:" before Recipients
                // resolves it. Each "tg:" recipient gets the text, and gets each attachment only
                // when the text succeeded.
                if (string.IsNullOrEmpty(metaopcoes) || metaopcoes == "whats" || metaopcoes == "whatsemail" || metaopcoes == "telegram" || metaopcoes == "telegramemail")
                {
                    try
                    {
                        var telegram = new TelleNo.Services.TelegramDelivery(this);
                        var destinos = telegram.Recipients(gempresa, (metaopcoes ?? "").StartsWith("telegram") ? "telegram:" + currentWhatsapp.Nome : currentWhatsapp.Nome).ToList();
                        foreach (var destino in destinos.Where(n => n.StartsWith("tg:")))
                        {
                            var erroTexto = await telegram.Send(destino, message, gempresa);
                            if (!string.IsNullOrEmpty(erroTexto)) errosEnvioWhats.Add(erroTexto);
                            else
                            {
                                foreach (var anexo in (filesPath ?? new System.Collections.Generic.List<string>()))
                                {
                                    var erroAnexo = await telegram.Send(destino, "", gempresa, "", anexo);
                                    if (!string.IsNullOrEmpty(erroAnexo)) errosEnvioWhats.Add(erroAnexo);
                                }
                            }
                        }
                        // The whatsapp column read above is replaced here in every mode that
                        // reaches this block. The new value is the first recipient without "tg:",
                        // or "" when there is none, and "" stops the WhatsApp send below.
                        currentWhatsapp.Whatsapp = destinos.FirstOrDefault(n => !n.StartsWith("tg:")) ?? "";
                    }
                    catch (Exception errTelegram)
                    {
                        // Blanking the number makes a Telegram failure also skip WhatsApp for this
                        // user.
                        errosEnvioWhats.Add("Telegram: " + errTelegram.Message);
                        currentWhatsapp.Whatsapp = "";
                    }
                }
                grava_log_job("whats enviar-2", currentWhatsapp.Whatsapp, "", 0);
                // WhatsApp is sent only in the empty, "whats" and "whatsemail" modes. The telegram
                // modes stop after the Telegram step.
                if (snull(metaopcoes, "") == "" || metaopcoes == "whats" || metaopcoes == "whatsemail")
                {
                    if (currentWhatsapp.Whatsapp != null && !string.IsNullOrEmpty(currentWhatsapp.Whatsapp))
                {
                    // Only parentheses, hyphens and spaces are removed, so "(11) 98888-7777"
                    // becomes "11988887777" while a '+' or '.' stays.
                    string telefone = currentWhatsapp.Whatsapp;

                    // Limpar telefone para envio (remover caracteres especiais)
                    telefone = telefone
                        .Replace("(", "")
                        .Replace(")", "")
                        .Replace("-", "")
                        .Replace(" ", "");

                    grava_log_job("WhatsApp para envio: ", telefone, "Usuário: " + currentWhatsapp.Nome);
                    try
                    {
                        // These config.ini values, read through cread and decifrar and trimmed,
                        // act as defaults that the company row below can override.
                        var integrationType = Strings.Trim(decifrar(cread(mpathr() + "/config.ini", "ddltipoIntegracaoWhatsApp", "", 0),false,false,""));
                        var apiUrl = Strings.Trim(decifrar(cread(mpathr() + "/config.ini", "zapiUrl", "", 0),false,false,""));
                        var clientToken = Strings.Trim(decifrar(cread(mpathr() + "/config.ini", "zapiClientToken", "", 0),false,false,""));
                        var zapiInstanceId = Strings.Trim(decifrar(cread(mpathr() + "/config.ini", "zapiInstanceId", "", 0),false,false,""));
                        var zapiInstanceToken = Strings.Trim(decifrar(cread(mpathr() + "/config.ini", "zapiInstanceToken", "", 0),false,false,""));
                        var urlIntegracaoWhatsAppApiCompleta = Strings.Trim(decifrar(cread(mpathr() + "/config.ini", "whatsappapiurl", "", 0),false,false,""));

                        try
                        {
                            // The company row wins only when its tipoIntegracaoWhatsApp is
                            // non-empty. The four Z-API values are replaced together, and only
                            // when zapiUrl is also non-empty, even if the other three are empty. A
                            // failed lookup is logged and the config.ini values stay.
                            string sqlWhatsAppConfig = @"SELECT tipoIntegracaoWhatsApp, zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken FROM empresas WHERE empresa = '" + (gempresa ?? "").Replace("'", "''") + "'";
                            DataTable dtWhatsAppConfig = ExecutaSQLDataTable(sqlWhatsAppConfig,fconexaoemp(), "sqlite", "", "", 0, null, "", false);

                            if (dtWhatsAppConfig != null && dtWhatsAppConfig.Rows.Count > 0)
                            {
                                string tipoIntegracao = snull(dtWhatsAppConfig.Rows[0]["tipoIntegracaoWhatsApp"], "");

                                if (!string.IsNullOrEmpty(tipoIntegracao))
                                {
                                    integrationType = Strings.Trim(tipoIntegracao);

                                    string tempApiUrl = snull(dtWhatsAppConfig.Rows[0]["zapiUrl"], "");
                                    if (!string.IsNullOrEmpty(tempApiUrl))
                                    {
                                        apiUrl = tempApiUrl;
                                        zapiInstanceId = snull(dtWhatsAppConfig.Rows[0]["zapiInstanceId"], "");
                                        zapiInstanceToken = snull(dtWhatsAppConfig.Rows[0]["zapiInstanceToken"], "");
                                        clientToken = snull(dtWhatsAppConfig.Rows[0]["zapiClientToken"], "");
                                    }
                                }
                            }
                        }
                        catch (Exception exConfig)
                        {
                            grava_log_job("Erro ao obter configuração WhatsApp da empresa", company, exConfig.Message);
                        }

                        // The comparison is exact and case-sensitive. Any other type goes through
                        // CarregarConfigWhatsEmpresa, which loads its settings by gempresa apart
                        // from the values read above.
                        if (integrationType == "ZAPI")
                            {
                                // Missing values are only logged; the request below is still tried
                                // with whatever values were read.
                                if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(zapiInstanceId) ||
                                    string.IsNullOrEmpty(zapiInstanceToken) || string.IsNullOrEmpty(clientToken))
                                {
                                    grava_log_job("Erro Z-API - NotifMetas", "Configuração incompleta", "Empresa: " + company);
                                }

                                if (!string.IsNullOrEmpty(telefone))
                                {
                                    try
                                    {
                                        // Adicionar código do Brasil se necessário
                                        string codigoPais = "";
                                        // With 11 digits or fewer the number gets "55" in front,
                                        // so "11988887777" becomes "5511988887777". A 13-digit
                                        // "5511988887777" is sent unchanged.
                                        if (telefone.Length <= 11)
                                        {
                                            codigoPais = "55";
                                        }

                                        var destino = codigoPais + telefone;

                                        // apiUrl is inserted as it is, so a trailing slash in it
                                        // yields "//" before "instances".
                                        var zapiEndpoint = $"{apiUrl}/instances/{zapiInstanceId}/token/{zapiInstanceToken}/send-text";

                                        var message_data = new
                                        {
                                            phone = destino,
                                            message = message
                                        };

                                        // A send that runs past one minute throws, and the catch
                                        // below turns that into an immediate failure result.
                                        var client = new System.Net.Http.HttpClient
                                        {
                                            Timeout = TimeSpan.FromMinutes(1)
                                        };

                                        // The JSON property names come from the anonymous type:
                                        // {"phone":…,"message":…}.
                                        var jsonContent = System.Text.Json.JsonSerializer.Serialize(message_data);

                                        using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, zapiEndpoint))
                                        {
                                            // The client token travels in a header, while the
                                            // instance id and token travel in the URL path.
                                            request.Headers.Add("Client-Token", clientToken);

                                            request.Content = new System.Net.Http.StringContent(
                                                jsonContent,
                                                System.Text.Encoding.UTF8,
                                                "application/json"
                                            );

                                            using (var response = await client.SendAsync(request))
                                            {
                                                // The body is read in both cases, but it is logged
                                                // only on failure.
                                                var responseContent = await response.Content.ReadAsStringAsync();


                                                // A non-success status is logged and added to the
                                                // error list; only a success status logs success.
                                                if (!response.IsSuccessStatusCode)
                                                {
                                                    grava_log_job("Erro Z-API - NotifMetas",
                                                        $"Status: {response.StatusCode}",
                                                        responseContent);
                                                    errosEnvioWhats.Add(currentWhatsapp.Nome + ": Z-API status " + response.StatusCode);
                                                }
                                                else
                                                grava_log_job("Sucesso Z-API - NotifMetas",
                                                    "WhatsApp: " + destino,
                                                    message);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Returning here skips the remaining users, the e-mail
                                        // step and any errors collected so far.
                                        grava_log_job("Exceção Z-API - NotifMetas",
                                            ex.Message,
                                            ex.StackTrace ?? "");

                                        return Json(new { success = false, message = "Erro ao enviar via Z-API: " + ex.Message });
                                    }
                                }
                            }
                            else
                            {
                                // EnviarTextoWhats reports failure as a non-empty string;
                                // cfgWhats.Tipo only labels the log lines.
                                var cfgWhats = CarregarConfigWhatsEmpresa(gempresa);
                                var erroEnvio = EnviarTextoWhats(cfgWhats, telefone, message, gempresa);
                                if (!string.IsNullOrEmpty(erroEnvio))
                                {
                                    grava_log_job("Falha envio WhatsApp (" + cfgWhats.Tipo + ") - NotifMetas", erroEnvio, "Empresa: " + company);
                                    errosEnvioWhats.Add(currentWhatsapp.Nome + ": " + erroEnvio);
                                }
                                else
                                {
                                    grava_log_job("Sucesso envio (" + cfgWhats.Tipo + ") - NotifMetas", "WhatsApp: " + telefone, message);
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                }
            }

            // E-mail needs at least one resolved user and one of the modes "email", "whatsemail"
            // or "telegramemail".
            if (listaUsuarios.Count > 0)
            {
                if (metaopcoes == "email" || metaopcoes == "whatsemail" || metaopcoes == "telegramemail")
                {
                    var emailDestinatarios = "";
                    foreach (var usuario in listaUsuarios)
                    {
                        if (!string.IsNullOrEmpty(usuario.Email))
                            emailDestinatarios += usuario.Email + ";";
                    }

                    // The whole user list is passed on. The subject falls back to the WhatsApp
                    // text, the body to "", and "pdf" is fixed.
                    var msgEmail = EnviarDashboardUsuario(listaUsuarios, filesPath, assuntoEmail ?? message, mensagemEmail ?? "", "pdf", "");
                }
            }

        }
        catch (Exception ex)
        {
            // Execution then falls through to the result below, which reflects only the errors
            // gathered before the exception.
            grava_log_job("Erro ao enviar mensagem", ex.ToString());
        }

        if (errosEnvioWhats.Count > 0)
            return Json(new { success = false, message = string.Join(" | ", errosEnvioWhats) });
        return Json(new { success = true });
    }


    /// <summary>
    /// Returns a grid of strings. There is one header row per column-axis level and then a
    /// measure-name row when measures exist, and each header row starts with one blank per row-axis
    /// level. Then comes one row per row-axis point: its level values, then "Value|DisplayText" for
    /// each column point and measure. getTotals is not passed on; both axes use GetAxisData with
    /// false.
    /// </summary>
    private System.Collections.Generic.List<System.Collections.Generic.List<string>> GetTwoDimensionsData(DevExpress.DashboardCommon.ViewerData.MultiDimensionalData itemData, string columnsAxisName, string rowAxisName, bool getTotals)
    {
        AxisDataClass columnAxisData = GetAxisData(itemData, columnsAxisName, false);
        AxisDataClass rowAxisData = GetAxisData(itemData, rowAxisName, false);
        System.Collections.Generic.List<System.Collections.Generic.List<string>> result = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
        DevExpress.DashboardCommon.ViewerData.DimensionDescriptorCollection dimensions = columnAxisData.Axis.Dimensions;
        DevExpress.DashboardCommon.ViewerData.MeasureDescriptorCollection measures = itemData.GetMeasures();
        for (int level = 0; level < columnAxisData.MaxLevel; level++)
        {
            System.Collections.Generic.List<string> sublist = new System.Collections.Generic.List<string>();
            // The leading blanks line the column headers up to the right of the row-header
            // columns.
            sublist.AddRange(Enumerable.Repeat(string.Empty, rowAxisData.MaxLevel));
            foreach (DevExpress.DashboardCommon.ViewerData.AxisPoint point in columnAxisData.AxisPoints)
            {
                // With several measures each column header cell is repeated once per measure, so
                // two points and two measures give four cells. This matches the data rows, which
                // have one cell per point per measure.
                if (measures.Count > 1)
                {
                    foreach (DevExpress.DashboardCommon.ViewerData.MeasureDescriptor measure in measures)
                    {
                        string value = GetPointValue(point, level, dimensions);
                        sublist.Add(value);
                    }
                }
                else
                {
                    sublist.Add(GetPointValue(point, level, dimensions));
                }
            }

            result.Add(sublist);
        }

        // With one or more measures this row lists the measure names in the same order used for
        // the data cells.
        if (measures.Count > 0)
        {
            System.Collections.Generic.List<string> sublist = new System.Collections.Generic.List<string>();
            sublist.AddRange(Enumerable.Repeat(string.Empty, rowAxisData.MaxLevel));
            foreach (DevExpress.DashboardCommon.ViewerData.AxisPoint point in columnAxisData.AxisPoints)
            {
                foreach (DevExpress.DashboardCommon.ViewerData.MeasureDescriptor measure in measures)
                {
                    sublist.Add(measure.Name);
                }
            }

            result.Add(sublist);
        }

        foreach (DevExpress.DashboardCommon.ViewerData.AxisPoint rowPoint in rowAxisData.AxisPoints)
        {
            System.Collections.Generic.List<string> sublist = new System.Collections.Generic.List<string>();
            DevExpress.DashboardCommon.ViewerData.DimensionDescriptorCollection rowDimensions = rowAxisData.Axis.Dimensions;
            for (int i = 0; i < rowAxisData.MaxLevel; i++)
            {
                sublist.Add(GetPointValue(rowPoint, i, rowDimensions));
            }

            // Slicing by the row point and then by the column point narrows the data to their
            // crossing cell, from which each measure's value is read.
            DevExpress.DashboardCommon.ViewerData.MultiDimensionalData itemData1 = itemData.GetSlice(rowPoint);
            if (measures.Count > 0)
            {
                foreach (DevExpress.DashboardCommon.ViewerData.AxisPoint colPoint in columnAxisData.AxisPoints)
                {
                    DevExpress.DashboardCommon.ViewerData.MultiDimensionalData itemData2 = itemData1.GetSlice(colPoint);
                    foreach (DevExpress.DashboardCommon.ViewerData.MeasureDescriptor measure in measures)
                    {
                        DevExpress.DashboardCommon.MeasureValue measureValue = itemData2.GetValue(measure);
                        // A value of 1500 shown as "1,500.00" becomes "1500|1,500.00"; a null
                        // value leaves the part before '|' empty.
                        sublist.Add(measureValue.Value + "|" + measureValue.DisplayText);
                    }
                }
            }
            else
            {
                // With no measures each column point still gets one empty cell, matching the one
                // header cell per point.
                foreach (DevExpress.DashboardCommon.ViewerData.AxisPoint colPoint in columnAxisData.AxisPoints)
                {
                    sublist.Add("");
                }
            }

            result.Add(sublist);
        }

        return result;
    }

    /// <summary>
    /// For a point whose dimension count equals level+1, the result is "DimensionName,DisplayText".
    /// A point with no dimensions gives "" at level 0, a deeper point gives its ancestor's display
    /// text at that level, and a shallower point gives "". For a Year/Month point, level 0 gives
    /// the year text and level 1 gives "Month,&lt;month text&gt;".
    /// </summary>
    private string GetPointValue(DevExpress.DashboardCommon.ViewerData.AxisPoint point, int level, DevExpress.DashboardCommon.ViewerData.DimensionDescriptorCollection dimensions)
    {
        int pointLevelCount = point.GetDimensions().Count;
        if ((pointLevelCount == 0 && level == 0) || pointLevelCount == level + 1)
        {
            if (point.GetDimensions().Count == 0)
            {
                return "";
            }

            return point.GetDimensions()[level].Name + "," + point.DisplayText;
        }

        if (pointLevelCount > level)
            return point.GetDimensionValue(dimensions[level]).DisplayText;
        else
            return "";
    }

    /// <summary>
    /// Holds one axis, the points to lay out along it, and how many levels (header rows or columns)
    /// it spans.
    /// </summary>
    private class AxisDataClass
    {
        public DevExpress.DashboardCommon.ViewerData.DataAxis Axis;
        public System.Collections.Generic.List<DevExpress.DashboardCommon.ViewerData.AxisPoint> AxisPoints;
        public int MaxLevel;
    }

    /// <summary>
    /// Without totals, MaxLevel is the axis dimension count and the points come from GetPoints().
    /// An axis with no dimensions uses its root point alone, so the grid still gets one column or
    /// row. With totals, every point is collected by GetPointsRecursive, the root goes last, and
    /// MaxLevel is the depth.
    /// </summary>
    private AxisDataClass GetAxisData(DevExpress.DashboardCommon.ViewerData.MultiDimensionalData itemData, string name, bool getTotals)
    {
        DevExpress.DashboardCommon.ViewerData.DataAxis columnsAxis = itemData.GetAxis(name);
        DevExpress.DashboardCommon.ViewerData.AxisPoint rootPoint = columnsAxis.RootPoint;
        System.Collections.Generic.List<DevExpress.DashboardCommon.ViewerData.AxisPoint> axisPoints = new System.Collections.Generic.List<DevExpress.DashboardCommon.ViewerData.AxisPoint>();
        int maxLevel;
        if (getTotals)
        {
            // GetPointsRecursive returns object, so the depth is converted back to int.
            maxLevel = Conversions.ToInteger(GetPointsRecursive(axisPoints, rootPoint, 0));
            axisPoints.Add(rootPoint);
        }
        else
        {
            maxLevel = columnsAxis.Dimensions.Count;
            if (maxLevel == 0)
            {
                axisPoints.Add(columnsAxis.RootPoint);
            }
            else
                axisPoints = columnsAxis.GetPoints().ToList();

        }

        AxisDataClass axisDataClass = new AxisDataClass();
        axisDataClass.Axis = columnsAxis;
        axisDataClass.AxisPoints = axisPoints;
        axisDataClass.MaxLevel = maxLevel;
        return axisDataClass;
    }

    /// <summary>
    /// Walks depth-first, adding each child after its own descendants, and returns the deepest
    /// level reached; a childless point returns parentLevel. For a root with children A (children
    /// A1, A2) and B, points becomes A1, A2, A, B and the result is 2.
    /// </summary>
    private object GetPointsRecursive(System.Collections.Generic.List<DevExpress.DashboardCommon.ViewerData.AxisPoint> points, DevExpress.DashboardCommon.ViewerData.AxisPoint point, int parentLevel)
    {
        int maxLevel = parentLevel;
        foreach (DevExpress.DashboardCommon.ViewerData.AxisPoint childPoint in point.ChildItems)
        {
            object currentLevel = GetPointsRecursive(points, childPoint, parentLevel + 1);
            points.Add(childPoint);
            if (Operators.ConditionalCompareObjectGreater(currentLevel, maxLevel, false))
            {
                maxLevel = Conversions.ToInteger(currentLevel);
            }
        }

        return maxLevel;
    }


    /// <summary>
    /// Builds the /DefaultWeb address on this server's own base URL, escaping each value and
    /// sending null as "". projeto is sent both as modulo and as projeto. This throws whenever
    /// ObterBaseUrlServidorAtual finds no URL.
    /// </summary>
    private string MontarUrlRenderDashboard(
        string dashboardCurrentId,
        string empresa,
        string projeto,
        string componentId,
        string login,
        string ctx)
    {
        string baseUrl = ObterBaseUrlServidorAtual();
        baseUrl = baseUrl.TrimEnd('/');

        return $"{baseUrl}/DefaultWeb" +
               $"?dashboardId={Uri.EscapeDataString(dashboardCurrentId ?? "")}" +
               $"&lempresa={Uri.EscapeDataString(empresa ?? "")}" +
               $"&modulo={Uri.EscapeDataString(projeto ?? "")}" +
               $"&projeto={Uri.EscapeDataString(projeto ?? "")}" +
               $"&componentId={Uri.EscapeDataString(componentId ?? "")}" +
               $"&login={Uri.EscapeDataString(login ?? "")}" +
               $"&ctx={Uri.EscapeDataString(ctx ?? "")}" +
               $"&render=1&modo=cliente";
    }

    private string ObterChromeExecutablePath()
    {
        // A blank or whitespace-only chromePath setting gives "".
        string path = snull(cread(mpathr() + "/config.ini", "chromePath", "", 0), "");

        if (!string.IsNullOrWhiteSpace(path))
            return path;

        return "";
    }
    /// <summary>
    /// Tries the server's bound addresses first, then the first ASPNETCORE_URLS entry, and throws
    /// when neither gives a URL. Wildcard hosts are rewritten to loopback so that a local client
    /// can connect.
    /// </summary>
    private string ObterBaseUrlServidorAtual()
    {
        // 1) Forma mais confiável: pegar a URL pública real do Kestrel
        try
        {
            // Any exception in this block is swallowed and control moves to the
            // environment-variable fallback.
            var server = ProgramGlobal.ServiceProvider.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>();
            var addressesFeature = server?.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();

            var addresses = addressesFeature?.Addresses;

            if (addresses != null && addresses.Count > 0)
            {
                // Prioriza URL HTTP/HTTPS real, não Unix Socket
                string urlBase = addresses
                    .FirstOrDefault(x =>
                        !string.IsNullOrWhiteSpace(x) &&
                        !x.Contains("unix:", StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrWhiteSpace(urlBase))
                {
                    // 0.0.0.0 pode causar problema em alguns Chromes/navegadores.
                    // Para o Chrome local, 127.0.0.1 costuma ser o ideal.
                    urlBase = urlBase
                        .TrimEnd('/')
                        .Replace("http://0.0.0.0", "http://127.0.0.1")
                        .Replace("https://0.0.0.0", "https://127.0.0.1")
                        .Replace("http://+", "http://127.0.0.1")
                        .Replace("https://+", "https://127.0.0.1")
                        .Replace("http://*", "http://127.0.0.1")
                        .Replace("https://*", "https://127.0.0.1");

                    return urlBase;
                }
            }
        }
        catch
        {
            
        }

        // 2) Fallback por variável de ambiente do ASP.NET Core
        string urls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "";

        if (!string.IsNullOrWhiteSpace(urls))
        {
            string primeira = urls.Split(';')[0].Trim().TrimEnd('/');

            primeira = primeira
                .Replace("http://0.0.0.0", "http://127.0.0.1")
                .Replace("http://+", "http://127.0.0.1")
                .Replace("http://*", "http://127.0.0.1");

            if (!string.IsNullOrWhiteSpace(primeira))
                return primeira;
        }
        throw new Exception("Não foi possível obter a URL do servidor.");
        
    }
    /// <summary>
    /// Returns the file name before ".xml" at 1-based position ordem in the order
    /// Directory.GetFiles lists them, an order .NET does not define. It returns null when the
    /// folder is missing, holds no match, or ordem exceeds the count. ordem must be at least 1,
    /// because below that the ArrayList index throws.
    /// </summary>
    private string ObtenhaDashboardIdPelaOrdem(string path, int ordem)
    {
        System.Collections.ArrayList files;
        string resultado;
        files = new System.Collections.ArrayList();
        if (Directory.Exists(path))
        {
            var allFiles = Directory.GetFiles(path);
            foreach (var file in allFiles)
            {
                FileInfo f = new FileInfo(file);
                // The extension check is a substring test, so "a.xmlbak" also matches and its name
                // becomes "a".
                if (f.Extension.Contains(".xml"))
                    files.Add(f.Name.Substring(0, f.Name.LastIndexOf(".xml")));
            }
            // With files a, b, c listed in that order, ordem 2 gives "b" and ordem 4 gives null.
            if ((files.Count > 0) && (string.IsNullOrEmpty(ordem.ToString()) == false) && ordem <= files.Count)
            {
                resultado = Conversions.ToString(files[ordem - 1]);
                return resultado;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false for null, and true when the text parses as a double in the current culture or
    /// as a bool. So "True" counts as numeric, and whether "1,5" parses depends on the culture.
    /// </summary>
    internal static bool IsNumeric(object expression)
    {
        if (expression == null)
            return false;
        double number;
            

        if (double.TryParse(expression.ToString(), out number))
            return true;

        bool boolean;
        if (bool.TryParse(expression.ToString(), out boolean))
            return true;

        return false;
    }

    /// <summary>
    /// A thin wrapper over string.Replace that returns object; a null v1 throws.
    /// </summary>
    private object Replace(string v1, string v2, string v3)
    {
        return v1.Replace(v2,v3);
    }

    /// <summary>
    /// Uses the current culture's lower-casing; a null v throws.
    /// </summary>
    private string LCase(string v)
    {
        return v.ToLower();
    }

    /// <summary>
    /// Removes leading and trailing whitespace; a null v throws.
    /// </summary>
    private string Trim(string v)
    {
        return v.Trim();
    }
    /// <summary>
    /// Taking the lock is a single INSERT. A constraint failure, such as a JobKey that is already
    /// present when the table enforces uniqueness, is logged and returns false. Any other exception
    /// reaches the caller. StartedAt uses SQLite's datetime('now'), which is UTC, and nothing here
    /// removes the row.
    /// </summary>
    public bool TryAcquireLock(SQLiteConnection conn, string lockKey)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO JobExecutionLock 
                (JobKey, StartedAt)
            VALUES 
                (@lockKey, datetime('now'))";
            cmd.Parameters.AddWithValue("@lockKey", lockKey);
            cmd.ExecuteNonQuery();
            return true;
        }
        catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Constraint)
        {
            grava_log_job("já rodou Lock acquired-3", lockKey);
            return false;
        }
    }

    
    System.Collections.Generic.List<(long IdMetaUsuario, string[] Parametros, string MetaOpcoes)> metasNotificacao = new System.Collections.Generic.List<(long IdMetaUsuario, string[] Parametros, string MetaOpcoes)>();
    string loginMmeta = "";
    /// <summary>
    /// gempresa scopes every usuarios and empresas lookup and every Telegram call in SendMessage.
    /// </summary>
    public string gempresa = "", gmodulo = "", gcomp = "", gdashId="";

    private System.Collections.Generic.List<System.Collections.Generic.List<string>> lista = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();

    /// <summary>
    /// Matches any '#'-delimited token with at least one other character inside, so "#EMAIL#" gives
    /// true, "##" gives false, and null gives false.
    /// </summary>
    internal static bool ContemPlaceholder(string destino)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(destino ?? "", "#[^#]+#");
    }

    /// <summary>
    /// Splits on ';' and ',', trims, and drops blanks and placeholders. Duplicates are removed
    /// ignoring case, keeping the first spelling, so ["u1; U2", "u2,#DEST#", null] gives ["u1",
    /// "U2"].
    /// </summary>
    internal static System.Collections.Generic.List<string> NormalizarDestinosEmail(System.Collections.Generic.IEnumerable<string> destinos)
    {
        return destinos
            .SelectMany(x => (x ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x) && !ContemPlaceholder(x))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Like the e-mail form, but each entry loses every non-digit unless it starts with "tg:" or
    /// "telegram:". "+55 (11) 98888-7777" becomes "5511988887777", and "#FONE#" becomes "" and is
    /// dropped as blank. A ',' inside a Telegram entry splits it too.
    /// </summary>
    internal static System.Collections.Generic.List<string> NormalizarDestinosWhats(System.Collections.Generic.IEnumerable<string> destinos)
    {
        return destinos
            .SelectMany(x => (x ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(x => x.Trim())
            .Select(x => x.StartsWith("tg:", StringComparison.OrdinalIgnoreCase) || x.StartsWith("telegram:", StringComparison.OrdinalIgnoreCase) ? x : System.Text.RegularExpressions.Regex.Replace(x, "[^0-9]", ""))
            .Where(x => !string.IsNullOrWhiteSpace(x) && !ContemPlaceholder(x))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Any failure gives 0, whether a missing key or text that does not parse. Parsing uses the
    /// invariant culture, so "12.5" gives 12.5 on every machine.
    /// </summary>
    internal static decimal ObterValorCalculado(System.Collections.Generic.Dictionary<string, object> item)
    {
        try
        {
            return System.Convert.ToDecimal(item["ValorCalculado"], System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0m;
        }
    }

    /// <summary>
    /// Holds one company's WhatsApp settings: Tipo names the provider and labels log lines, and the
    /// Zapi*, Meta* and Uazapi* fields belong to the different integrations. The Meta defaults are
    /// API version "v23.0", template "biweb_alerta", language "pt_BR" and no forced template.
    /// </summary>
    private sealed class ConfigWhatsEmpresa
    {
        public string Tipo = "";
        public string ZapiUrl = "";
        public string ZapiInstanceId = "";
        public string ZapiInstanceToken = "";
        public string ZapiClientToken = "";
        public string MetaPhoneNumberId = "";
        public string MetaAccessToken = "";
        public string MetaApiVersion = "v23.0";
        public string MetaTemplateAlerta = "biweb_alerta";
        public string MetaTemplateIdioma = "pt_BR";
        public bool MetaForcarTemplate = false;
        public string UazapiUrl = "";
        public string UazapiInstanceToken = "";
    }
}
