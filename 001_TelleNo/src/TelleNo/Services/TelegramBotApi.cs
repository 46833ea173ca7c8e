/*
 * Posts a text or a file to a Telegram chat through a bot token, and checks the token and chat
 * before any request. Send uses form-encoded sendMessage when there is no file and multipart
 * sendDocument when there is one. The call counts as failed unless the HTTP status is a success
 * and the JSON answer has ok set to true.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelleNo.Services;

/// <summary>
/// Calls the Telegram Bot API: a text goes by sendMessage, a file by sendDocument with the text as
/// caption. The API address defaults to https://api.telegram.org.
/// </summary>
public sealed class TelegramBotApi
{
    private readonly string baseUrl;

    public TelegramBotApi(string baseUrl = null)
    {
        // Trailing slashes are removed so that the paths Send appends start with exactly one
        // slash.
        this.baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.telegram.org" : baseUrl.Trim().TrimEnd('/');
    }

    /// <summary>A Telegram chat id is an integer (negative for groups and channels).</summary>
    public static bool ValidChat(string chat) => !string.IsNullOrWhiteSpace(chat) && Regex.IsMatch(chat, @"^-?\d{1,20}$");

    public async Task Send(string token, string chat, string text, byte[] file = null, string fileName = "relatorio.pdf")
    {
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Token do bot Telegram ausente.");
        if (!ValidChat(chat)) throw new InvalidOperationException("Chat Telegram inválido.");
        // A new client is made for each call, with a 60-second timeout, and is disposed when Send
        // returns.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        HttpResponseMessage resp;
        if (file == null)
        {
            resp = await http.PostAsync($"{baseUrl}/bot{token}/sendMessage", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["chat_id"] = chat,
                ["text"] = text ?? ""
            }));
        }
        else
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(chat), "chat_id");
            // Telegram limits captions to 1024 characters.
            if (!string.IsNullOrEmpty(text)) form.Add(new StringContent(text.Length > 1024 ? text[..1024] : text), "caption");
            var content = new ByteArrayContent(file);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // A blank file name falls back to a default, so the multipart part still has a file
            // name.
            form.Add(content, "document", string.IsNullOrWhiteSpace(fileName) ? "arquivo" : fileName);
            resp = await http.PostAsync($"{baseUrl}/bot{token}/sendDocument", form);
        }
        var body = await resp.Content.ReadAsStringAsync();
        bool ok = false;
        string description = "";
        // An answer that is not JSON leaves ok false, so the send is reported as refused.
        try
        {
            using var doc = JsonDocument.Parse(body);
            ok = doc.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            if (doc.RootElement.TryGetProperty("description", out var d)) description = d.GetString() ?? "";
        }
        catch (JsonException) { }
        // The error uses Telegram's description when there is one; otherwise it gives the numeric
        // HTTP status.
        if (!resp.IsSuccessStatusCode || !ok)
            throw new InvalidOperationException("Telegram recusou o envio: " + (description != "" ? description : ((int)resp.StatusCode).ToString()));
    }
}
