using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TelleNo.Services;

/// <summary>
/// Result of one call to the WhatsApp Cloud API (Meta Graph): Ok with the response body in
/// Conteudo, or Erro with Meta's error code in Codigo (0 when the answer had none).
/// </summary>
public class MetaResultado
{
    public bool Ok { get; set; }
    public string Erro { get; set; } = "";
    public string Conteudo { get; set; } = "";
    public int Codigo { get; set; }
}

/// <summary>
/// The calls to the WhatsApp Cloud API (graph.facebook.com) that the company screen and the alert
/// jobs share: phone number status, template status and sending an approved template.
/// </summary>
public static class MetaWhatsService
{
    const string Graph = "https://graph.facebook.com/";

    /// <summary>Phone number record: name, quality, status, messaging tier, throughput.</summary>
    public static Task<MetaResultado> ConsultarNumeroAsync(string apiVersion, string phoneNumberId, string accessToken)
    {
        string campos = "display_phone_number,verified_name,quality_rating,status,code_verification_status,name_status,messaging_limit_tier,platform_type,throughput";
        return EnviarAsync(HttpMethod.Get, Graph + apiVersion + "/" + phoneNumberId + "?fields=" + campos, accessToken, null, null);
    }

    /// <summary>Templates of the WhatsApp Business account (WABA) with the given name.</summary>
    public static Task<MetaResultado> ConsultarTemplatesAsync(string apiVersion, string wabaId, string accessToken, string templateNome)
    {
        string url = Graph + apiVersion + "/" + wabaId + "/message_templates?fields=name,status,category,language,quality_score,rejected_reason&name=" + Uri.EscapeDataString(templateNome ?? "");
        return EnviarAsync(HttpMethod.Get, url, accessToken, null, null);
    }

    /// <summary>
    /// Sends an approved template to numero. The template's one body parameter {{1}} carries
    /// conteudo; semVariaveis sends the template without parameters (fixed-text templates).
    /// </summary>
    public static Task<MetaResultado> EnviarTemplateAsync(string apiVersion, string phoneNumberId, string accessToken, string templateNome, string templateIdioma, string numero, string conteudo, HttpClient? client, bool semVariaveis)
    {
        var template = new Dictionary<string, object>
        {
            ["name"] = templateNome ?? "",
            ["language"] = new { code = string.IsNullOrWhiteSpace(templateIdioma) ? "pt_BR" : templateIdioma }
        };
        if (!semVariaveis)
        {
            // Meta refuses parameters with line breaks, tabs or more than four spaces in a row.
            string texto = System.Text.RegularExpressions.Regex.Replace((conteudo ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " "), " {4,}", "   ");
            template["components"] = new object[] { new { type = "body", parameters = new object[] { new { type = "text", text = texto } } } };
        }
        var corpo = new { messaging_product = "whatsapp", to = numero, type = "template", template };
        return EnviarAsync(HttpMethod.Post, Graph + apiVersion + "/" + phoneNumberId + "/messages", accessToken, JsonSerializer.Serialize(corpo), client);
    }

    /// <summary>error.code of a Meta error answer; 0 when there is none.</summary>
    public static int ExtrairCodigoErroMeta(string conteudo)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(conteudo) ? "{}" : conteudo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.Object && err.TryGetProperty("code", out var code) && code.TryGetInt32(out int c))
                return c;
        }
        catch (JsonException) { }
        return 0;
    }

    /// <summary>The message shown to the user for a Meta error code.</summary>
    public static string TraduzirErroMeta(int codigo, string templateNome, string conteudo)
    {
        switch (codigo)
        {
            case 190: return "Access Token da Meta inválido ou expirado.";
            case 100: return "Parâmetro inválido na chamada à Meta (confira Phone Number ID, WABA ID e versão da API).";
            case 131047: return "Janela de 24h fechada: o cliente precisa responder antes, ou use um template aprovado.";
            case 131026: return "Número de destino não está no WhatsApp ou não pode receber mensagens.";
            case 132000: return "O número de parâmetros não confere com o template '" + templateNome + "'.";
            case 132001: return "Template '" + templateNome + "' não existe neste idioma ou não foi aprovado.";
            case 130429: return "Limite de envio da Meta atingido; tente mais tarde.";
            case 131056: return "Muitas mensagens para o mesmo número em pouco tempo.";
        }
        string mensagem = "";
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(conteudo) ? "{}" : conteudo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                mensagem = m.GetString() ?? "";
        }
        catch (JsonException) { }
        return "Erro da Meta" + (codigo != 0 ? " (" + codigo + ")" : "") + (mensagem != "" ? ": " + mensagem : "");
    }

    static async Task<MetaResultado> EnviarAsync(HttpMethod metodo, string url, string accessToken, string? json, HttpClient? client)
    {
        HttpClient http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            using var req = new HttpRequestMessage(metodo, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(req);
            string conteudo = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode) return new MetaResultado { Ok = true, Conteudo = conteudo };
            int codigo = ExtrairCodigoErroMeta(conteudo);
            return new MetaResultado { Ok = false, Codigo = codigo, Conteudo = conteudo, Erro = TraduzirErroMeta(codigo, "", conteudo) };
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
        {
            return new MetaResultado { Ok = false, Erro = "Não foi possível falar com a Meta: " + ex.Message };
        }
        finally
        {
            if (client == null) http.Dispose();
        }
    }
}
