using System.Data;
using System.Net;
using System.Net.Mail;
using TelleNo.Architecture.Web.Controllers;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// The log e-mail of a JSON connection (column <c>json_log_email</c>), sent through the SMTP of
/// config.ini (elogin, esenha, eservidor, eporta, ssl) as the ETL log e-mail is.
/// </summary>
public static class JsonSyncEmail
{
    /// <summary>Blank gives ""; else each address (',' or ';' separated) must be valid, joined by ';'.</summary>
    public static string ValidateAddress(string? addresses)
    {
        if (string.IsNullOrWhiteSpace(addresses)) return "";
        var list = addresses.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var a in list)
        {
            if (!MailAddress.TryCreate(a, out var parsed) || !string.Equals(parsed.Address, a, StringComparison.OrdinalIgnoreCase) || !a.Contains('.'))
                throw new ArgumentException("E-mail de log inválido: " + a);
        }
        return string.Join(";", list);
    }

    public static void Send(BaseController controller, DataRow row, string company, string name, string logText)
    {
        var to = row.Table.Columns.Contains("json_log_email") ? row["json_log_email"]?.ToString() : null;
        to = ValidateAddress(to);
        if (to.Length == 0) return;
        string ini = controller.mpathr() + "/config.ini";
        string login = controller.cread(ini, "elogin", "", 0).Trim();
        string senha = controller.decifrar(controller.cread(ini, "esenha", "", 0).Trim(), false, false, "").Trim();
        string servidor = controller.decifrar(controller.cread(ini, "eservidor", "", 0), false, false, "").Trim();
        string porta = controller.cread(ini, "eporta", "", 0).Trim();
        // Without a configured server there is nothing to send through.
        if (string.IsNullOrEmpty(servidor)) return;
        using var smtp = new SmtpClient(servidor)
        {
            UseDefaultCredentials = false,
            Port = int.TryParse(porta, out var p) ? p : 25,
            Credentials = new NetworkCredential(login, senha),
            EnableSsl = controller.cread(ini, "ssl", "", 0).Trim() == "true"
        };
        using var msg = new MailMessage { From = new MailAddress(string.IsNullOrEmpty(login) ? "mybi@localhost" : login), Subject = "Carga JSON " + name + " (" + company + ")", Body = logText };
        foreach (var a in to.Split(';')) msg.To.Add(a);
        smtp.Send(msg);
    }
}
