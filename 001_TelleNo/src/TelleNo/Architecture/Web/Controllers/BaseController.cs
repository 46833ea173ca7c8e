/*
 * Provides shared controller helpers: HTTP GET and POST calls that return the response text and
 * report failures through grava_log, conversion of JSON and delimited text files into DataTable
 * objects, column type inference for a DataTable, SMTP mail sending with settings read from
 * config.ini, and a lookup of connection data for a user. Several helpers create a fresh
 * BaseController and call cread, decifrar, grava_log or ExecutaSQLDataTable on it instead of on
 * the current instance. Most helpers report failures through their return value (an empty string,
 * null or an error message), while LoadTextFromFileToDataTable and GetDataTableFromJsonString let
 * exceptions escape.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using TelleNo.Architecture.Web.Services;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    [Controller]
    public partial class BaseController : Controller
    {
        public string modulo = "";

        public string empresa = "";

        public string ilog;

        public string[] clines;

        /// <summary>
        /// Static, so each of these three flags is shared by every instance and every request in
        /// the process rather than held per controller.
        /// </summary>
        private static bool EstruturaAlertasValidada;
        private static bool EstruturaBasicaDashboardWebValidada;
        private static bool EstruturaDashboardWebValidada;

        private const string CamposDataVirtuaisKey = "TelleNo.CamposDataVirtuais";
        private const string CamposDataPreenchidosKey = "TelleNo.CamposDataPreenchidos";

        /// <summary>
        /// Registering CodePagesEncodingProvider makes the legacy code pages available to
        /// Encoding.GetEncoding on .NET. The registration runs every time an instance is built,
        /// including the short-lived instances that the helpers below create.
        /// </summary>
        public BaseController()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }
        /// <summary>
        /// Returns the body text for a 2xx status, an empty string for any other status, and null
        /// when the request throws, so callers can tell these three cases apart. Headers, base
        /// address and timeout all come from the httpClient passed in.
        /// </summary>
        public async Task<string> DownloadJsonData(HttpClient httpClient, string url, string token)
        {
            // The separate instance is used only to call grava_log.
            BaseController bc = new BaseController();

            try
            {
                // Faz o download dos dados
                HttpResponseMessage response = await httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    // Obtém o conteúdo JSON retornado
                    var jsonData = await response.Content.ReadAsStringAsync();

                    return jsonData;
                }
                else
                {
                    // The failure body is logged. It is cut to 4000 characters plus a marker, so a
                    // 10,000-character body logs its first 4000 characters followed by "...
                    // [truncado]".
                    var responseBody = await response.Content.ReadAsStringAsync();
                    var trimmedBody = responseBody;
                    if (trimmedBody.Length > 4000)
                    {
                        trimmedBody = trimmedBody.Substring(0, 4000) + "... [truncado]";
                    }

                    // Produces both the number and the enum name of the status, for example "404
                    // NotFound".
                    var statusCode = $"{(int)response.StatusCode} {response.StatusCode}";
                    var reasonPhrase = response.ReasonPhrase ?? "sem motivo HTTP informado";
                    var responseForLog = string.IsNullOrWhiteSpace(trimmedBody)
                        ? "corpo da resposta vazio"
                        : trimmedBody;

                    bc.grava_log(
                        "Erro GET JSON rejeitado",
                        $"URL: {url} | Status: {statusCode} | Motivo HTTP: {reasonPhrase}",
                        $"Resposta: {responseForLog}",
                        0);

                    return "";
                }
            }
            catch (Exception ex)
            {
                bc.grava_log("Erro GET JSON", "URL: " + url + " | Excecao: " + ex.GetType().Name, ex.ToString(), 0);
            }
            return null;
        }
        /// <summary>
        /// Builds an empty DataTable (columns only, no rows) from a definition file at
        /// mpath/datasources/modulo/nomedatasource.json, or returns null when that file does not
        /// exist. The file is not parsed as JSON: it holds "name*type" entries separated by "|".
        /// For example, "id*double|nome*string" gives a Double column id and a String column nome.
        /// </summary>
        public DataTable getj(string nomedatasource, string mpath, string modulo)
        {
            string Fields = "";
            string lpath = mpath + "/datasources/" +  modulo  + "/" + nomedatasource + ".json";
            if (System.IO.File.Exists(lpath))
            {
                StreamReader file = new StreamReader(lpath, Encoding.UTF8);
                while (file.Peek() != -1)
                {
                    // All lines are joined with a leading space. The Trim calls below strip that
                    // space from the column names, so an entry may break across lines.
                    Fields = Fields + " " + file.ReadLine();
                }
                file.Close();
                DataTable tbd1 = new DataTable();
                string[] Camposin2 = Strings.Split(Fields, "|", -1, CompareMethod.Binary);
                int cont1 = 0;
                var loopTo = Information.UBound(Camposin2, 1);
                for (cont1 = 0; cont1 <= loopTo; cont1++)
                {
                    // Empty segments, such as the one after a trailing "|", are skipped. Any
                    // non-empty entry without a "*" has no L1[1] and throws
                    // IndexOutOfRangeException.
                    if (!string.IsNullOrEmpty(Camposin2[cont1]))
                    {
                        string[] L1 = Strings.Split(Camposin2[cont1], "*", -1, CompareMethod.Binary);
                        var Col1 = new DataColumn();
                        Col1.ColumnName = Strings.Trim(L1[0]);
                        // A type counts as string when "string" appears anywhere in its lowercased
                        // text. Every other type, including blank, becomes Double.
                        if (Strings.InStr(Strings.LCase(Strings.Trim(L1[1])), "string", CompareMethod.Binary) > 0)
                        {
                            Col1.DataType = typeof(string);
                        }
                        else
                        {
                            Col1.DataType = Type.GetType("System.Double");
                        }

                        tbd1.Columns.Add(Col1);
                    }
                }

                return tbd1;
            }

            return null;
        }



        /// <summary>
        /// Sends one HTML mail to all users with an e-mail address. For each file path it attaches
        /// the matching PDF and embeds the matching PNG. It returns an empty string on success and
        /// an error message when a setting is missing or sending throws. Login, port and server
        /// come from config.ini under mpathr(); server and password are passed through decifrar.
        /// </summary>
        public string EnviarDashboardUsuario(List<ListaUsuario> usuarios, List<string> filePath, string subject1, string body1, string modo, string modelo)
        {
            BaseController bc = new();
            string LLOGIN;
            string LSENHA;
            string LSERVIDOR;
            string LPORTA;
            LLOGIN = Strings.Trim(bc.cread(bc.mpathr() + "/config." + "ini", "elogin", "", 0));
            LSENHA = bc.decifrar(Strings.Trim(bc.cread(bc.mpathr() + "/config." + "ini", "esenha", "", 0)), false, false, "");
            LSERVIDOR = bc.decifrar(bc.cread(bc.mpathr() + "/config." + "ini", "eservidor", "", 0), false, false, "");
            LPORTA = bc.cread(bc.mpathr() + "/config." + "ini", "eporta", "", 0);
            // Login, server, port and subject must be non-blank after trimming, while the password
            // may be empty. The single "|" evaluates all four checks.
            if (string.IsNullOrEmpty(Strings.Trim(LLOGIN)) | string.IsNullOrEmpty(Strings.Trim(LSERVIDOR)) | string.IsNullOrEmpty(Strings.Trim(LPORTA)) | string.IsNullOrEmpty(Strings.Trim(subject1)))
            {
                return "E-mail, Servidor, Porta ou Assunto não foram informados. Verifique e tente novamente!";
            }
            else
            {
                try
                {
                    var mail = LLOGIN;
                    var cc1 = new MailAddressCollection();
                    var subject = subject1;
                    using var Message = new MailMessage();
                    Message.From = new MailAddress(mail);
                    // A null or empty address is skipped, and an address that
                    // MailAddressCollection rejects is dropped silently, so one bad address does
                    // not stop the send.
                    foreach (ListaUsuario user in usuarios)
                    {
                        if (user.Email != null && !string.IsNullOrEmpty(user.Email))
                        {
                            try
                            {
                                Message.To.Add(user.Email);
                            }
                            catch { }
                        }
                    }

                    Message.Body = body1;

                    Message.Subject = subject1;
                    Message.IsBodyHtml = true;
                    Message.Priority = MailPriority.Normal;
                    // Each path in filePath is resolved relative to App_Data/Export under the
                    // process working directory, with backslashes turned into forward slashes.
                    var directoryPath = Directory.GetCurrentDirectory().Replace(@"\", "/") + "/App_Data/Export/";

                    // Because modo is set to "pdf" here, the pdf branch runs for every path. For
                    // example, "~/rel1.png" becomes ".../App_Data/Export/rel1.pdf" as the
                    // attachment path.
                    modo = "pdf";
                    foreach (string path in filePath)
                    {
                        string combinedPath = directoryPath + path;
                        if (modo == "pdf")
                        {
                            combinedPath = Strings.Replace(directoryPath + path.Replace("~",string.Empty), "/", "/", 1, -1, CompareMethod.Binary).Replace(".png", ".pdf");
                        }
                        else if (modo == "imagem")
                        {
                            combinedPath = Strings.Replace(directoryPath + path.Replace("~", string.Empty), "/", "/", 1, -1, CompareMethod.Binary).Replace(".pdf", ".png");
                        }

                        // The HTML embeds body1 and refers to the image as cid:companylogo. That
                        // name must match logo.ContentId below, or the image does not render
                        // inline.
                        var corpo = $@"
<table width='100%' cellpadding='0' cellspacing='0' border='0'
       style='background-color:#f2f4f7; padding:24px;'>
  <tr>
    <td align='center'>

      <!-- CONTAINER PRINCIPAL -->
      <table width='960' cellpadding='0' cellspacing='0' border='0'
             style='background:#ffffff;
                    padding:32px;
                    font-family:Arial, Helvetica, sans-serif;
                    font-size:16px;
                    line-height:1.6;
                    color:#1f2937;'>

        <tr>
          <td>

            <!-- TEXTO PRINCIPAL -->
            <div style='margin-bottom:24px;'>
              {body1}
            </div>

            <!-- IMAGEM (FIXA E CONSISTENTE NO GMAIL) -->
            <table align='center' width='900' cellpadding='0' cellspacing='0' border='0'
                   style='margin:0 auto 24px auto;'>
              <tr>
                <td align='center'>
                  <img src='cid:companylogo'
                       width='900'
                       style='display:block;
                              width:900px;
                              max-width:900px;
                              height:auto;
                              border:0;' />
                </td>
              </tr>
            </table>

            <!-- DIVISOR -->
            <hr style='border:none;
                       border-top:1px solid #e5e7eb;
                       margin:24px 0;' />

            <!-- TEXTO FINAL -->
            <p style='margin:0;'>
              Consulte o PDF em anexo.
            </p>

          </td>
        </tr>

      </table>

    </td>
  </tr>
</table>
";  
                        string htmlString = corpo;
                        System.Net.Mail.AlternateView avHtml = System.Net.Mail.AlternateView.CreateAlternateViewFromString
                            (htmlString, null, System.Net.Mime.MediaTypeNames.Text.Html);
                        // The view and attachment are added only when a PNG exists beside the
                        // file. A path without its PNG adds nothing to the message. Each
                        // qualifying path adds another AlternateView that carries its own
                        // companylogo image.
                        if (System.IO.File.Exists(combinedPath.Replace(".pdf",".png")) || System.IO.File.Exists(combinedPath.Replace(".xlsx", ".png")))
                        {
                            // The embedded image path is derived from the same file name, with
                            // both .xlsx and .pdf mapped to .png.
                            string combinedPath2 = Strings.Replace(directoryPath + path.Replace("~", string.Empty), "/", "/", 1, -1, CompareMethod.Binary).Replace(".xlsx", ".png");
                            combinedPath2 = combinedPath2.Replace(".pdf", ".png");
                            System.Net.Mail.LinkedResource logo;
                            logo = new System.Net.Mail.LinkedResource(combinedPath2, "image/png");
                            logo.ContentId = "companylogo";
                            logo.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                            avHtml.LinkedResources.Add(logo);

                            Message.AlternateViews.Add(avHtml);
                            Attachment attachment = new Attachment(combinedPath);
                            Message.Attachments.Add(attachment);
                        }
                        // Waits five seconds after every path, so n files delay the send by 5n
                        // seconds.
                        Thread.Sleep(5000);
                    }
                    var SMTP = LSERVIDOR;
                    if (!string.IsNullOrEmpty(Strings.Trim(SMTP)))
                    {
                        // These ServicePointManager settings are process-wide and affect every
                        // later connection, not just this send. The callback accepts a certificate
                        // only when there are no policy errors.
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
                        var emailObj = new System.Net.Mail.SmtpClient(SMTP);
                        var basicAuthenticationInfo = new System.Net.NetworkCredential(LLOGIN, LSENHA);
                        emailObj.UseDefaultCredentials = false;
                        // A non-numeric port makes int.Parse throw. The catch below turns that
                        // into an "Erro ao enviar email" message.
                        emailObj.Port = int.Parse(LPORTA);
                        emailObj.Credentials = basicAuthenticationInfo;
                        // SSL is enabled only when the ssl setting is exactly "true" after
                        // trimming. "True" or "1" leave it off.
                        if (Strings.Trim(bc.cread(bc.mpathr() + "/config." + "ini", "ssl", "", 0)) == "true")
                        {
                            emailObj.EnableSsl = true;
                        }
                        emailObj.Send(Message);
                        emailObj.Dispose();
                        emailObj = null;
                        return "";
                    }
                }
                catch (Exception erro)
                {
                    return "Erro ao enviar email: " + erro.Message;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends one in-memory file as an attachment. Checks run in order: settings, then empty
        /// content, then recipients. The method returns an empty string on success and otherwise a
        /// message describing the first failure.
        /// </summary>
        public string EnviarArquivoPorEmail(
            IEnumerable<string> destinatarios,
            string assunto,
            string corpo,
            byte[] conteudo,
            string nomeArquivo,
            string tipoConteudo)
        {
            var bc = new BaseController();
            var login = Strings.Trim(bc.cread($"{bc.mpathr()}/config.ini", "elogin", "", 0));
            var senha = bc.decifrar(Strings.Trim(bc.cread($"{bc.mpathr()}/config.ini", "esenha", "", 0)), false, false, "");
            var servidor = bc.decifrar(bc.cread($"{bc.mpathr()}/config.ini", "eservidor", "", 0), false, false, "");
            var porta = bc.cread($"{bc.mpathr()}/config.ini", "eporta", "", 0);

            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(servidor) || string.IsNullOrWhiteSpace(porta) || string.IsNullOrWhiteSpace(assunto))
            {
                return "E-mail, Servidor, Porta ou Assunto não foram informados. Verifique e tente novamente!";
            }

            if (conteudo == null || conteudo.Length == 0)
            {
                return "O arquivo do anexo está vazio.";
            }

            try
            {
                using var message = new MailMessage
                {
                    From = new MailAddress(login),
                    Subject = assunto,
                    Body = corpo,
                    IsBodyHtml = true,
                    Priority = MailPriority.Normal
                };

                foreach (var destinatario in destinatarios)
                {
                    // Null or blank recipients are skipped. A malformed address makes new
                    // MailAddress throw, which aborts the whole send and returns the exception
                    // message through the catch.
                    var email = destinatario?.Trim() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        message.To.Add(new MailAddress(email));
                    }
                }

                // With no usable recipient the method returns before touching SMTP.
                if (message.To.Count == 0)
                {
                    return "Informe ao menos um destinatário válido.";
                }

                // The stream is read-only over the caller's array. The using declarations keep the
                // stream and attachment alive until the method ends, which is after Send has read
                // them.
                using var stream = new MemoryStream(conteudo, false);
                using var attachment = new Attachment(stream, nomeArquivo, tipoConteudo);
                message.Attachments.Add(attachment);

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);

                // Same connection rules as EnviarDashboardUsuario: the port must parse as an
                // integer, and SSL is on only for an exact "true".
                using var emailObj = new SmtpClient(servidor)
                {
                    UseDefaultCredentials = false,
                    Port = int.Parse(porta),
                    Credentials = new NetworkCredential(login, senha),
                    EnableSsl = Strings.Trim(bc.cread($"{bc.mpathr()}/config.ini", "ssl", "", 0)) == "true",
                };

                emailObj.Send(message);

                return string.Empty;
            }
            catch (Exception erro)
            {
                return "Erro ao enviar email: " + erro.Message;
            }
        }

        /// <summary>
        /// Takes the first property whose value is a JSON array and turns each object in it into
        /// one row. Nested leaf values are flattened under their last name segment. JObject.Parse
        /// or First throws when the text is not a JSON object or holds no array property. Items in
        /// the array that are not objects are skipped.
        /// </summary>
        public System.Data.DataTable GetDataTableFromJsonString(string json)
        {
            JObject jObject = JObject.Parse(json);

            // Find the first array using the Values method
            JProperty array = jObject.Properties().First(p => p.Value is JArray);
            JArray jArray = (JArray)array.Value;

            // Convert JSON Array to a DataTable Datasource
            JArray dataSource = new JArray(jArray.Children<JObject>().Select(row =>
            {
                var flattenedRow = new Dictionary<string, JValue>();

                foreach (var prop in row.Descendants().OfType<JProperty>().Where(p => p.Value is JValue))
                {
                    // For "data[0].cli.nome" the leaf name is "nome", so leaves inside nested
                    // objects or object arrays lose their parent prefix.
                    string leafName = prop.Path
                        .Split('.')
                        .Last()
                        .Replace(".", "_");

                    // Ensure the first encountered property with a given name is used
                    if (!flattenedRow.ContainsKey(leafName))
                    {
                        flattenedRow[leafName] = (JValue)prop.Value;
                    }
                }

                return new JObject(flattenedRow.Select(kv => new JProperty(kv.Key, kv.Value)));
            }));


            // Convert the JArray back to a normalized DataTable for easier manipulation
            DataTable dataTable = dataSource.ToObject<DataTable>();

            // The flat objects are handed to Newtonsoft's DataTable conversion, which builds the
            // columns and rows.
            return dataTable;

        }

        /// <summary>
        /// Returns a new table with the same columns and rows, where each column is retyped as long
        /// when all its non-blank values parse as long, otherwise as double when they all parse as
        /// double, and otherwise keeps its original type. Blank values become DBNull. For example,
        /// "1", "2.5" and "" give a double column holding 1, 2.5 and DBNull.
        /// </summary>
        public DataTable AutoConvertColumnTypes(DataTable table)
        {
            // Create a new DataTable to hold the restructured data
            DataTable restructuredTable = table.Clone();

            // Identify each column's appropriate type by checking all values
            foreach (DataColumn col in restructuredTable.Columns)
            {
                bool isLong = true;
                bool isDouble = true;

                foreach (DataRow row in table.Rows)
                {
                    // DBNull turns into an empty string and is skipped like a blank. A column
                    // whose values are all blank therefore keeps isLong true and becomes long,
                    // with every value DBNull.
                    var value = row[col.ColumnName]?.ToString();

                    if (string.IsNullOrWhiteSpace(value))
                        continue; // Skip null or empty values

                    // Parsing uses the current culture, both here and in the Parse calls below, so
                    // the decimal separator depends on the server's culture settings.
                    if (!long.TryParse(value, out _))
                    {
                        isLong = false; // Fails the long test
                    }

                    if (!double.TryParse(value, out _))
                    {
                        isDouble = false; // Fails the double test
                    }

                    // If neither type is satisfied, it must be a string
                    if (!isLong && !isDouble)
                        break;
                }

                // Set the column type based on the determined data type
                if (isLong)
                {
                    col.DataType = typeof(long);
                }
                else if (isDouble)
                {
                    col.DataType = typeof(double);
                }
                // Otherwise, keep it as a string
            }

            // Copy data into the restructured table with the correct types
            foreach (DataRow row in table.Rows)
            {
                DataRow newRow = restructuredTable.NewRow();
                foreach (DataColumn col in restructuredTable.Columns)
                {
                    var value = row[col.ColumnName]?.ToString();

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        newRow[col.ColumnName] = DBNull.Value;
                        continue; // Handle null or empty values gracefully
                    }

                    // The Parse calls cannot fail for long and double columns, because every
                    // non-blank value already passed the matching TryParse above.
                    if (col.DataType == typeof(long))
                    {
                        newRow[col.ColumnName] = long.Parse(value);
                    }
                    else if (col.DataType == typeof(double))
                    {
                        newRow[col.ColumnName] = double.Parse(value);
                    }
                    else
                    {
                        newRow[col.ColumnName] = value; // Keep as string
                    }
                }
                restructuredTable.Rows.Add(newRow);
            }

            return restructuredTable;
        }

        /// <summary>
        /// Makes a GET call with a new HttpClient that the finally block disposes. It returns the
        /// body on success and an empty string on any failure. A non-empty token is sent as an
        /// "Authorization: Token &lt;token&gt;" header with Accept set to application/json.
        /// </summary>
        public async Task<string> get_json(string lsite1, string token = "")
        {
            var webc = new HttpClient();
            try
            {
                if (token != "")
                {
                    webc.DefaultRequestHeaders.Clear();
                    webc.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", token);
                    webc.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                }
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, lsite1);
                    // The 15-minute timeout is set before the first request, which HttpClient
                    // requires. A timeout ends up in the catch below and returns an empty string.
                    webc.Timeout = TimeSpan.FromMinutes(15);

                    var response = await webc.SendAsync(request);
                    var content = await response.Content.ReadAsStringAsync();

                    // On a non-success status, the status and body are logged with flag 1. The
                    // exception thrown next is caught by the inner catch, so the caller still
                    // receives an empty string rather than an exception.
                    if (!response.IsSuccessStatusCode)
                    {
                        BaseController np = new BaseController();

                        np.grava_log($"Erro {(int)response.StatusCode}", response.ReasonPhrase, "", 1);
                        np.grava_log("Resposta do servidor: ", content, "", 1);
                        throw new Exception("Erro ao chamar o endpoint: " + content);
                    }

                    return content;
                }
                catch (Exception ex)
                {
                    grava_log("Erro get", ex.Message, "", 0);
                }

                return "";
            }

            finally
            {
                webc?.Dispose();
            }
        }

        /// <summary>
        /// Resolves connection details for a user. If conexoes has a row for this name, company and
        /// user, ustring is the decrypted cstring and extr is that value plus "_" plus login; a
        /// decrypted "X" with login "ana" gives "X_ana". Otherwise, when the module's aplicativos
        /// row has porusuario exactly "true", extr is "_" plus login and ustring is empty. In all
        /// other cases both are empty.
        /// </summary>
        public Temstruser temustring(string nome, string login, string lempresa, string modulo)
        {
            BaseController bc = new BaseController();
            var usua = "";
            Temstruser temstring = new Temstruser();
            temstring.extr = usua;
            temstring.ustring = "";

            // Single quotes in the inputs are doubled so they stay inside the SQL string literals.
            // A null input becomes an empty literal.
            var dt2 = bc.ExecutaSQLDataTable(("Select * from conexoes where nome='" + nome?.Replace("'", "''") + "' and empresa='" + lempresa?.Replace("'", "''") + "' and usuario='" + login?.Replace("'", "''") + "'"), bc.fconexaocon(), "sqlite", "", "", 0, null, "", false);
            if (dt2 != null && dt2.Rows.Count > 0)
            {
                string lstr = bc.decifrar(bc.snull(dt2.Rows[0]["cstring"], ""), false, false, "");
                usua = lstr + "_" + login;
                temstring.extr = usua;
                temstring.ustring = lstr;
            }
            else
            {
                string porusuario = "";
                // Usuário comum, não tem acesso na tabela de conexões
                // Ver se pode usar a conexão global
                var dt3 = bc.ExecutaSQLDataTable(("Select * from aplicativos where modulo='" + modulo?.Replace("'", "''") + "' and empresa='" + lempresa?.Replace("'", "''") + "'"), bc.fconexaoap().ToString(), "sqlite", "", "", 0, null, "", false);
                if (dt3 != null && dt3.Rows.Count > 0)
                {

                    porusuario = snull(dt3.Rows[0]["porusuario"], "");
                }
                if (porusuario == "true")
                {
                    usua =login;
                    temstring.extr = "_" + usua;
                    temstring.ustring = "";
                }
            }

            return temstring;
        }

        /// <summary>
        /// Despite the name, this returns true only when there are no SSL policy errors, so
        /// certificates are judged exactly as default validation would judge them.
        /// </summary>
        public bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// POSTs to lsite1 with the caller's client and returns the body on success. On a
        /// non-success status or an exception it returns an empty string, so an empty successful
        /// body looks the same as a failure. Each call also resets the process-wide TLS and
        /// certificate callback settings.
        /// </summary>
        public async Task<string> post_json(string lsite1, HttpClient webc, HttpContent parameters)
        {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
            try
            {
                HttpResponseMessage response;
                // The lsite3 and lsite4 entries are progress markers written to the log at each
                // step of the call.
                grava_log("lsite3-1a", lsite1, "", 0);
                if (parameters != null)
                {
                    grava_log("lsite3-1", lsite1, "", 0);
                    response = await webc.PostAsync(lsite1, parameters);
                }
                else
                {
                    grava_log("lsite3-2", lsite1, "", 0);
                    // A null payload is replaced with an empty string body, so the POST still
                    // carries content.
                    response = await webc.PostAsync(lsite1, new StringContent(""));
                }
                grava_log("lsite3", lsite1, response.StatusCode.ToString(), 0);
                // Verifica o status da resposta
                if (!response.IsSuccessStatusCode)
                {
                    var sb = new StringBuilder();
                    grava_log("lsite3a", "", "", 0);
                    sb.AppendLine($"Status: {(int)response.StatusCode} ({response.StatusCode})");
                    sb.AppendLine("Headers:");
                    grava_log("lsite3b", "", "", 0);
                    foreach (var header in response.Headers)
                        sb.AppendLine($"{header.Key}: {string.Join(",", header.Value)}");

                    try
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        grava_log("lsite3c", "", "", 0);
                        sb.AppendLine("Body:");
                        sb.AppendLine(body);
                    }
                    catch { /* se der erro ao ler corpo, apenas segue */ }

                    grava_log("Erro HTTP", sb.ToString(), "", 0);
                    return "";
                }
                grava_log("lsite4-1", "", "", 0);
                var content = await response.Content.ReadAsStringAsync();
                grava_log("lsite4-2", content, "", 0);
                return content;
            }
            catch (Exception ex)
            {
                grava_log("Erro post json", ex.Message, "", 0);
                // Lida com erros de rede, exceções adicionais, etc.
                return "";
            }
        }

        /// <summary>
        /// Blocks on the request through Result and returns the body, or null on any failure,
        /// including a non-success status. The caller's client is disposed only on success, so it
        /// cannot be reused after a successful call.
        /// </summary>
        public string le_json(HttpClient webc, string lsite1)
        {
            try
            {
                var task = webc.GetStringAsync(lsite1);
                var response2 = task.Result;
                webc.Dispose();
                return response2;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Loads a delimited text file into a table of string columns. linhainicial is the 1-based
        /// line that supplies the column count, and also the column names when header is true;
        /// otherwise the columns are named column1, column2 and so on. A missing file throws
        /// FileNotFoundException, and a linhainicial of 0 indexes line -1 and throws.
        /// </summary>
        public DataTable LoadTextFromFileToDataTable(string path, string delimitter, bool header, int linhainicial)
        {
            String _fileData = String.Empty;
            DataTable _data = new DataTable();

            if (System.IO.File.Exists(path))
            {
                _fileData = System.IO.File.ReadAllText(path);
            }
            else
            {
                throw new System.IO.FileNotFoundException("Could not find the file at " + path, path);
            }

            // Lines are split on Environment.NewLine only, so a file with other line endings than
            // the platform's stays as a single line. A trailing newline leaves a last empty line,
            // which becomes a row with an empty first field.
            String[] _lines = _fileData.Split(new String[] { Environment.NewLine }, StringSplitOptions.None);
            for (int x = 0; x <= _lines[linhainicial - 1].Split(delimitter).Length - 1; x++)
            {
                string columnName = _lines[linhainicial - 1].Split(delimitter)[x];
                // Header names must be unique. A repeated name makes Columns.Add throw
                // DuplicateNameException.
                _data.Columns.Add(header == true ? columnName : "column" + (x + 1));
            }

            // With header false, reading starts at line linhainicial itself, so that line also
            // becomes a row.
            for (int i = (header == true ? linhainicial : linhainicial - 1); i <= _lines.Length - 1; i++)
            {
                DataRow _row = _data.NewRow();

                // A row with fewer fields leaves its remaining columns DBNull. A row with more
                // fields than there are columns throws.
                for (int x = 0; x <= _lines[i].Split(delimitter).Length - 1; x++)
                {
                    if (x <= _data.Columns.Count - 1)
                    {
                        _row[x] = _lines[i].Split(delimitter)[x];
                    }
                    else
                    {
                        // The reported row number is the 0-based line index i when header is true
                        // and i + 1 when it is false.
                        throw new Exception("The number of columns on row " + (i + (header == false ? 1 : 0)) + " is greater than the amount of columns in the " + (header == true ? "header." : "first row."));
                    }
                }

                _data.Rows.Add(_row);
            }

            return _data;
        }
    }
}
