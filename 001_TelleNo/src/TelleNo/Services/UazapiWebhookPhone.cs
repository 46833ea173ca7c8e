/*
 * Extracts the sender's phone number from a UazAPI webhook payload as digits only, or returns an
 * empty string. The payload may or may not wrap its fields in data and message objects, and
 * Resolve looks inside each one when it is present. It rejects group chats and messages sent by
 * the account itself. It then tries candidate fields in a fixed order until Normalize accepts one.
 * Property names are matched case-insensitively throughout.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelleNo.Services;

/// <summary>Identifica o telefone do remetente sem aceitar conversa de grupo como contato individual.</summary>
public static class UazapiWebhookPhone
{
    public static string Resolve(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return "";
        JsonElement data = ReadElement(payload, "data", out JsonElement element) && element.ValueKind == JsonValueKind.Object ? element : payload;
        JsonElement message = ReadElement(data, "message", out JsonElement messageElement) && messageElement.ValueKind == JsonValueKind.Object
            ? messageElement : data;
        // Without any sender-like property on the message there is nothing to resolve.
        if (!HasProperty(message, "sender") && !HasProperty(message, "sender_pn") && !HasProperty(message, "chatid")) return "";
        // When chat is missing it stays default, and the helpers treat any non-object as having no
        // properties, so the checks below simply fail on it.
        ReadElement(data, "chat", out JsonElement chat);
        if (IsTrue(message, "isGroup") || IsTrue(message, "fromMe") || IsTrue(chat, "wa_isGroup")
            || Read(message, "chatid").EndsWith("@g.us", StringComparison.OrdinalIgnoreCase)
            || Read(chat, "wa_chatid").EndsWith("@g.us", StringComparison.OrdinalIgnoreCase)) return "";
        // sender_pn is tried first, then sender and chatid, then the chat object's wa_chatid and
        // phone; the first one that normalizes to a valid number wins.
        foreach (string value in new[] { Read(message, "sender_pn"), Read(message, "sender"), Read(message, "chatid"), Read(chat, "wa_chatid"), Read(chat, "phone") })
        {
            string phone = Normalize(value);
            if (phone.Length > 0) return phone;
        }
        return "";
    }

    private static string Read(JsonElement element, string name)
    {
        // Non-string values, numbers included, count as absent.
        return ReadElement(element, name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
    }

    private static bool IsTrue(JsonElement element, string name) =>
        ReadElement(element, name, out JsonElement value) && value.ValueKind == JsonValueKind.True;

    private static bool HasProperty(JsonElement element, string name) => ReadElement(element, name, out _);

    /// <summary>
    /// Returns the first property whose name matches ignoring case, and false for any non-object
    /// element.
    /// </summary>
    private static bool ReadElement(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object) return false;
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            value = property.Value;
            return true;
        }
        return false;
    }

    private static string Normalize(string candidate)
    {
        candidate = candidate.Trim();
        int at = candidate.IndexOf('@');
        if (at >= 0)
        {
            string domain = candidate.Substring(at);
            if (!domain.Equals("@s.whatsapp.net", StringComparison.OrdinalIgnoreCase)
                && !domain.Equals("@c.us", StringComparison.OrdinalIgnoreCase)) return "";
            candidate = candidate.Substring(0, at);
            candidate = Regex.Replace(candidate, ":[0-9]+$", "");
        }
        // Allows digits, spaces, parentheses, hyphens and one leading plus; any other character
        // rejects the candidate.
        if (!Regex.IsMatch(candidate, @"^\+?[0-9 ()-]+$")) return "";
        string phone = Regex.Replace(candidate, @"[^0-9]", "");
        // Keeps only the digits and accepts from 10 to 15 of them.
        return phone.Length < 10 || phone.Length > 15 ? "" : phone;
    }
}
