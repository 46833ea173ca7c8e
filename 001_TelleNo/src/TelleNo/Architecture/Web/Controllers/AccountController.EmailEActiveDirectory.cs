/*
 * Sends a password-change or token e-mail to the address stored for a login, and checks Windows
 * domain credentials against Active Directory. enviaemail reads the SMTP settings from config.ini,
 * deciphering the login, password and server with decifrar. It finds the recipient through readu
 * and builds an HTML view with an inline logo. It reports each outcome as text in an EmailResult
 * instead of throwing. AutenticarUsuario binds to LDAP with the caller's credentials and then
 * searches for the account, passing the user name through EscapeLdapFilter first. The e-mail path
 * writes the session values "dtdados" and "lempresa" and the url field.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Controllers;
using SixLabors.ImageSharp;
using System.Net;
using System.Net.Mail;

using Microsoft.VisualBasic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;
using System;
using System.IO;
using System.Linq;

namespace TelleNo.Architecture.Web.Controllers;

public partial class AccountController : BaseController
{
    /// <summary>
    /// Checks run in a fixed order: the login, the company in the session, the recipient, the SMTP
    /// settings, and then the send. Each failure stops the method with its own msgRetorno, and any
    /// exception inside the try becomes an error message.
    /// </summary>
    private EmailResult enviaemail(string txtlogin, string eassunto, string vbody)
    {
        if (string.IsNullOrEmpty(Strings.Trim(txtlogin)))
            return new EmailResult() { msgRetorno = "Digite o Usuário!" };
        string elogin = decifrar(Strings.Trim(cread(mpathr() + "//config.ini", "elogin", "", 0)), false, false, "");
        string esenha = decifrar(Strings.Trim(cread(mpathr() + "//config.ini", "esenha", "", 0)), false, false, "");
        bool cok = false;
        // Se o empresa foi passado pelo Login
        
        // Aqui eu inicializo a sessão base para que o decifrar nao tente cifrar ainda pois aqui eu não tenho informação para cifrar
        ContextManager.SetValue("dtdados", null);
        string dp = mpath("");
        // When the company read for ViewBag.txtloginText is not blank, its trimmed value is stored
        // in the session as "lempresa" and cok is set.
        string empresa = readu("empresa", ViewBag.txtloginText);
        if (!string.IsNullOrEmpty(Strings.Trim(empresa)))
        {
            ContextManager.SetValue("lempresa", Strings.Trim(empresa));
            cok = true;
        }
        // Se o empresa foi passado pelo Login
        if (!cok)
        {
            empresa = readu("empresa", ViewBag.txtloginText);
            if (!string.IsNullOrEmpty(Strings.Trim(empresa)))
            {
                ContextManager.SetValue("lempresa", Strings.Trim(empresa));
                cok = true;
            }
        }
        string RecupeProg = txtlogin.Trim();
        // The comparison runs on the trimmed login and ignores case, so " Master " takes the
        // adm/master branch.
        bool isMasterOrAdm = string.Equals(RecupeProg, "adm", StringComparison.OrdinalIgnoreCase)
            || string.Equals(RecupeProg, "master", StringComparison.OrdinalIgnoreCase);
        string email = readu("email", RecupeProg);
        if (isMasterOrAdm)
        {
            string rpKey = RecupeProg.ToLowerInvariant();
            // For these two logins the key in modulos.ini is the lower-cased login plus "_email",
            // for example "master_email". When that key has a value, it replaces the user's own
            // address; when both are blank, the fixed support address is used.
            string emailSmtpIni = decifrar(Strings.Trim(read(mpathr() + "/modulos.ini", rpKey + "_email", "", null, 0, null)), false, false, "");
            if (!string.IsNullOrWhiteSpace(emailSmtpIni))
                email = emailSmtpIni;
            else if (string.IsNullOrWhiteSpace(email))
                email = "suporte@suporte.example";
        }
        string emailcc = readu("emailcc", RecupeProg);
        string emailcco = readu("emailcco", RecupeProg);
        // This runs after the adm/master branch, so only ordinary logins with no stored address
        // stop here.
        if (string.IsNullOrEmpty(Strings.Trim(email)))
            return new EmailResult() { msgRetorno = "Nao existe e-mail cadastrado!" };

        string eservidor = decifrar(cread(mpathr() + "//config.ini", "eservidor", "", 0), false, false, "");
        string eporta = cread(mpathr() + "//config.ini", "eporta", "", 0);
        // Every SMTP field and the subject must be non-blank after trimming, or the method returns
        // before trying to connect.
        if (string.IsNullOrEmpty(Strings.Trim(elogin)) | string.IsNullOrEmpty(Strings.Trim(esenha)) | string.IsNullOrEmpty(Strings.Trim(eservidor)) | string.IsNullOrEmpty(Strings.Trim(eporta)) | string.IsNullOrEmpty(Strings.Trim(eassunto)))
            return new EmailResult() { msgRetorno = "Configurações de servidor de e-mail incompletas!" };
        try
        {
            // The link is the current request's scheme and host, then "/Modulos_senha?", then the
            // enciphered login as the query string. It is also kept in the url field.
            string cifra = Cifra(txtlogin, "");
            string baseUrl = $"{Request.Scheme}://{Request.Host}";
            url = baseUrl + "/Modulos_senha?" + cifra;

            string linkAlteraSenha = "<div align=center style='Font-Bold:True; Font-family:calibri; color: #003366; Font-Size:Large'>";
            linkAlteraSenha += "<a href=" + url + ">  Para alteração a senha, clique neste link.</a></div>";
            // Any non-empty body other than the default subject text replaces the link block
            // entirely. The same test later turns the result label into "Token".
            if (vbody != "" && vbody != "Troca de senha MyBI")
                linkAlteraSenha = vbody;

            // The img tag points to cid:companylogo, which matches the ContentId given to the
            // linked resource below.
            AlternateView av = System.Net.Mail.AlternateView.CreateAlternateViewFromString("<img src=cid:companylogo><br/><br/>" + linkAlteraSenha + "<br/><br/>", null, "text/html");
            string logo = Strings.Trim(cread(mpathr() + "//config.ini", "logo", "", 0));
            string logomybi = string.Empty;
            // A logo set in config.ini is moved into config_imagens.ini and cleared in config.ini.
            // Errors while moving it are ignored. If config.ini has no logo, config_imagens.ini is
            // read instead.
            if (string.IsNullOrEmpty(Strings.Trim(logo)))
            {
                logo = Strings.Trim(cread(mpathr() + "//config_imagens.ini", "logo", "", 0));
            }
            else
            {
                try
                {
                    cwrite(mpathr() + "//config_imagens.ini", "logo", logo, ContextManager.GetValue("mpath") ?? string.Empty);
                    cwrite(mpathr() + "//config.ini", "logo", "", ContextManager.GetValue("mpath") ?? string.Empty);
                }
                catch (Exception ex)
                {
                }                
            }
            if (!string.IsNullOrEmpty(logo))
            {
                logomybi = logo;
            }
            else
            {
                logomybi = @"./images/logoMyBI.png";
            }
            
            // The logo path is resolved against the current working directory. If the file is
            // missing, the message is sent without the linked image.
            if (System.IO.File.Exists(Directory.GetCurrentDirectory() + "//" + logomybi))
            {
                LinkedResource inline = new LinkedResource(Directory.GetCurrentDirectory() + "//" + logomybi);
                inline.ContentId = "companylogo";
                av.LinkedResources.Add(inline);
            }
            var SmtpServer = eservidor;
            var fromAdress = elogin;
            var toAdress = email;
            var Password = esenha;
            var Subject = eassunto;
            var Body = vbody;
            // The plain body is vbody, while the HTML alternate view holds the logo and link.
            MailMessage message = new MailMessage(fromAdress, toAdress, Subject, Body);
            message.IsBodyHtml = true;
            message.Priority = MailPriority.Normal;
            message.AlternateViews.Add(av);
            // The copy addresses read for the login are added to the To list.
            if (!string.IsNullOrEmpty(emailcc))
                message.To.Add(emailcc);
            if (!string.IsNullOrEmpty(emailcco))
                message.To.Add(emailcco);
            // SSL
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // SSL
            var server = SmtpServer;
            
            if (!string.IsNullOrEmpty(Strings.Trim(server)))
            {                
                SmtpClient SmtpServera = new SmtpClient(server);
                NetworkCredential credentials = new NetworkCredential(fromAdress, Password);                
                SmtpServera.UseDefaultCredentials = false;
                // int.Parse throws on a non-numeric port, and the outer catch turns that into the
                // error message.
                SmtpServera.Port = int.Parse(eporta);
                SmtpServera.UseDefaultCredentials = false;
                SmtpServera.Timeout = 30 * 1000;                             
                SmtpServera.Credentials = credentials;

                // SSL is turned on only when the trimmed config value is exactly "true".
                if (Strings.Trim(cread(mpathr() + "//config.ini", "ssl", "", 0)) == "true")
                    SmtpServera.EnableSsl = true;
                SmtpServera.Send(message);
                string resultmsg = "E-mail";
                if (vbody != "" && vbody != "Troca de senha MyBI")
                    resultmsg = "Token";
                return new EmailResult() { msgRetorno = resultmsg + " enviado com sucesso para: " + email };
            }
        }
        catch (Exception ex)
        {
            return new EmailResult() { msgRetorno = "Ocorreu um erro ao tentar enviar o e-mail: " + ex.Message };
        }
        return new EmailResult() { msgRetorno = "E-mail não enviado!" };
    }

    [NonAction]
    public bool AutenticarUsuario(string Dom, string usu, string pwd)
    {
        // Returns true only when the LDAP bind with usu and pwd works and the search finds the
        // SAMAccountName. On non-Windows systems it returns false before doing anything.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        try
        {
            string path = @"LDAP://";
            if (string.IsNullOrEmpty(Dom))
            {
                Dom = Environment.UserDomainName;
            }
            // senha vazia nunca autentica
            if (string.IsNullOrEmpty(usu) || string.IsNullOrEmpty(pwd))
            {
                return false;
            }
            System.DirectoryServices.DirectoryEntry idap = new System.DirectoryServices.DirectoryEntry(path + Dom, usu, pwd);
            try
            {
                // Reading NativeObject forces the bind, so wrong credentials throw here. The error
                // is logged as "Erro AD: " and the method returns false.
                object nativeObject = idap.NativeObject;
                System.DirectoryServices.DirectorySearcher search = new System.DirectoryServices.DirectorySearcher(idap);
                // The user name is escaped so that filter characters in it are matched literally.
                search.Filter = "(SAMAccountName=" + EscapeLdapFilter(usu) + ")";
                search.PropertiesToLoad.Add("cn");
                System.DirectoryServices.SearchResult result = search?.FindOne();
                if (result == null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                grava_log("Erro AD: ", ex.Message, "", 0);
                return false;
            }
        }
        catch (Exception ex)
        {
        }
        return false;
    }

    /// <summary>
    /// Each backslash, asterisk, parenthesis or NUL is replaced by a backslash and its two-digit
    /// hex code, and all other characters are copied. Because this is a single pass over the input,
    /// the backslashes added here are never escaped again. For example, "a*b" becomes "a\2ab". Null
    /// or empty input is returned unchanged.
    /// </summary>
    private static string EscapeLdapFilter(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        StringBuilder sb = new StringBuilder();
        foreach (char ch in value)
        {
            switch (ch)
            {
                case '\\': sb.Append("\\5c"); break;
                case '*': sb.Append("\\2a"); break;
                case '(': sb.Append("\\28"); break;
                case ')': sb.Append("\\29"); break;
                case '\0': sb.Append("\\00"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }
}
