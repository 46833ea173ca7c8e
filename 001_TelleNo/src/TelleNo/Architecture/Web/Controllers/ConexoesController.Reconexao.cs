/*
 * Handles integration reconnection and some connection housekeeping for the controller.
 * DashboardUsesIntegration loads a dashboard's XML definition and gathers the names of its SQL and
 * object data sources. It looks each name up in the SQLite conexoes table to see whether that
 * connection's type belongs to the requested provider. IniciarReconexaoUsuario gates on
 * CanCurrentUserReconnect, which lets administrators through outside client mode and otherwise
 * checks a per-provider login list from the marketing config, then remembers a same-host referer
 * and starts the provider login. SaveMySqlOptions calls EnsureMySqlOptionsSchema first so the
 * mysql_ssl_none column exists before it is written, and Upload stores a posted data file under
 * the upload folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TelleNo.Architecture.Web.Services;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess;
using DevExpress.DataAccess.DataFederation;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.Sql;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using ExcelDataReader;
using ExcelDataReader.Exceptions;
using Google;
using Google.Apis.Auth.OAuth2;
using Hangfire;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout.Borders;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using CompareMethod = Microsoft.VisualBasic.CompareMethod;
using Path = System.IO.Path;
using PdfDocument = iText.Kernel.Pdf.PdfDocument;
using System.IO.Compression;
using Microsoft.AspNetCore.Http;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        /// <summary>
        /// Case-insensitive set of six marketing provider names, the same six that
        /// NormalizarMarketingProvider accepts.
        /// </summary>
        private static readonly HashSet<string> MarketingProviders = new(StringComparer.OrdinalIgnoreCase)
        {
            "bling", "contaazul", "nuvemshop", "omie", "olist", "cobli"
        };
        /// <summary>
        /// Returns true when any data source of the dashboard maps to a connection of the given
        /// provider. A missing id, module, file or match gives false, and so does any exception
        /// while loading. For "google" a connection counts when its type contains Google Drive or
        /// equals BigQuery. Other providers are compared with the provider name that
        /// MarketingIntegrationApiService derives from the connection type.
        /// </summary>
        private bool DashboardUsesIntegration(string dashboardId, string company, string provider)
        {
            dashboardId = (dashboardId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(dashboardId))
                return false;
            // Only the bare name is kept, so "a/vendas.xml" becomes "vendas" and the XML path
            // below is built from that.
            dashboardId = Path.GetFileNameWithoutExtension(dashboardId);

            // The module comes from the context first and from the session second; without one the
            // dashboard folder can't be located.
            string modulo = ContextManager.GetValue("modulo") ?? Session("modulo") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(modulo))
                return false;

            string xmlPath = Path.Combine(mpath(company), "intranet", modulo, "DashboardWeb", dashboardId + ".xml");
            if (!System.IO.File.Exists(xmlPath))
                return false;

            try
            {
                Dashboard dashboard = new();
                dashboard.LoadFromXml(xmlPath);

                // SQL sources contribute their connection name and object sources their component
                // name; blank names are dropped and case-insensitive duplicates are looked up
                // once.
                IEnumerable<string> dataSourceNames = dashboard.DataSources
                    .OfType<DashboardSqlDataSource>()
                    .Select(source => ((SqlDataSource)source).ConnectionName)
                    .Concat(dashboard.DataSources.OfType<DashboardObjectDataSource>().Select(source => ((DataComponentBase)source).Name))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                // Single quotes are doubled because these values are placed inside quoted SQL
                // literals below.
                string empresa = company.Replace("'", "''");
                string usuario = (ContextManager.GetValue("login") ?? Session("login") ?? string.Empty).Replace("'", "''");

                foreach (string dataSourceName in dataSourceNames)
                {
                    // Every "_net" is removed and anything from the first "||" on is cut, so
                    // "Vendas_net||x" is looked up as "Vendas".
                    string connectionName = dataSourceName.Replace("_net", "", StringComparison.OrdinalIgnoreCase);
                    int rowSeparator = connectionName.IndexOf("||", StringComparison.Ordinal);
                    if (rowSeparator >= 0)
                        connectionName = connectionName[..rowSeparator];

                    string name = connectionName.Trim().Replace("'", "''");
                    DataTable? table = ExecutaSQLDataTable(
                        "Select * from conexoes where empresa='" + empresa + "' and nome='" + name + "' and usuario='" + usuario + "'",
                        fconexaocon(), "sqlite");

                    // When the current user has no row of that name, the company's row of that
                    // name under any user is used instead.
                    if (table == null || table.Rows.Count == 0)
                        table = ExecutaSQLDataTable("Select * from conexoes where empresa='" + empresa + "' and nome='" + name + "'", fconexaocon(), "sqlite");

                    // A name with no matching connection is skipped rather than ending the search.
                    if (table == null || table.Rows.Count == 0)
                        continue;

                    string tipo = snull(table.Rows[0]["tipo"], "");
                    if (provider == "google")
                    {
                        if (tipo.Contains("Google Drive", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(tipo, "BigQuery", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        // For google a non-matching type moves on to the next source and never
                        // reaches the marketing comparison below.
                        continue;
                    }

                    if (string.Equals(MarketingIntegrationApiService.ProviderFromConnectionType(tipo), provider, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch (Exception ex)
            {
                // Load or query failures are logged with the dashboard id, and the method then
                // reports false.
                grava_log("Erro ao verificar integração usada pelo dashboard", ex.Message, dashboardId, 1);
            }

            return false;
        }
        

        /// <summary>
        /// Starts a reconnection for the posted provider. Any provider other than google must
        /// normalize to a known marketing name, and the caller must pass CanCurrentUserReconnect,
        /// or a refusal message is returned. Google answers with the result of btnLogin. Other
        /// providers go through btnLoginMarketingIntegracao with a fresh config that holds only the
        /// lower-cased provider.
        /// </summary>
        [HttpPost]
        public ActionResult IniciarReconexaoUsuario([FromBody] MarketingIntegrationConfig cfg)
        {
            string provider = (cfg.provider ?? string.Empty).Trim().ToLowerInvariant();
            string path = MarketingConfigPath(null);
            string providerKey = provider == "google" ? "google" : NormalizarMarketingProvider(provider);
            if (string.IsNullOrWhiteSpace(providerKey) || !CanCurrentUserReconnect(path, providerKey))
                return Json(new RespostaStatusMensagem<bool, string>(false, "Seu usuário não possui permissão para reconectar esta integração no modo cliente."));

            // Only a referer on the same host as this request is kept, and only its path and
            // query, as the place to return to after reconnecting.
            string? referer = Request.Headers.Referer.ToString();
            if (Uri.TryCreate(referer, UriKind.Absolute, out Uri? refererUri)
                && string.Equals(refererUri.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase))
            {
                ContextManager.SetValue("integration_reconnect_return", refererUri.PathAndQuery);
            }

            if (provider == "google")
                return Json(new RespostaLogin<bool, string>(true, btnLogin()));

            return btnLoginMarketingIntegracao(new MarketingIntegrationConfig { provider = provider });
        }

        /// <summary>
        /// Administrators pass unless client mode is on. Everyone else needs a login that appears,
        /// ignoring case, in the provider's reconnect list; for omie the key is
        /// "mkt-omie-reconnectusers".
        /// </summary>
        private bool CanCurrentUserReconnect(string path, string provider)
        {
            if (IsIntegrationAdministrator() && !IsClientMode())
                return true;

            string login = ContextManager.GetValue("login")?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(login))
                return false;

            string key = provider == "google" ? "google-reconnectusers" : $"mkt-{provider}-reconnectusers";
            IReadOnlyCollection<string> users = ReadReconnectUsers(path, key);
            return users.Contains(login, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any one of these makes the user an administrator: the adm flag set to "sim", the criador
        /// flag set to "sim", or a login of adm or master.
        /// </summary>
        private bool IsIntegrationAdministrator()
        {
            string login = ContextManager.GetValue("login")?.Trim() ?? string.Empty;
            return string.Equals(ContextManager.GetValue("adm"), "sim", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ContextManager.GetValue("criador"), "sim", StringComparison.OrdinalIgnoreCase)
                || string.Equals(login, "adm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(login, "master", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Client mode is on when either the context value or the request's modo query parameter is
        /// "cliente".
        /// </summary>
        private bool IsClientMode()
        {
            return string.Equals(ContextManager.GetValue("modo"), "cliente", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Request.Query["modo"].ToString(), "cliente", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Trims entries, drops null and blank ones, removes case-insensitive duplicates keeping
        /// the first, and sorts. For [" b", "A", "a", ""] the result is ["A", "b"], and a null
        /// input gives an empty list.
        /// </summary>
        private static List<string> NormalizeReconnectUsers(IEnumerable<string>? users)
            => (users ?? Array.Empty<string>())
                .Select(user => user?.Trim() ?? string.Empty)
                .Where(user => !string.IsNullOrWhiteSpace(user))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(user => user, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Produces the JSON array form, which is the form ReadReconnectUsers tries to parse first.
        /// </summary>
        private static string SerializeReconnectUsers(IEnumerable<string> users)
            => System.Text.Json.JsonSerializer.Serialize(NormalizeReconnectUsers(users));

        /// <summary>
        /// The stored value is passed through decifrar before parsing; an empty result means no
        /// users may reconnect.
        /// </summary>
        private List<string> ReadReconnectUsers(string path, string key)
        {
            string value = decifrar(cread(path, key, ""), false, false, "");
            if (string.IsNullOrWhiteSpace(value))
                return [];

            // A JSON array is tried first; if parsing throws, the text is read as a comma- or
            // semicolon-separated list, so "ana;bob" yields ["ana", "bob"].
            try
            {
                return NormalizeReconnectUsers(System.Text.Json.JsonSerializer.Deserialize<List<string>>(value));
            }
            catch
            {
                return NormalizeReconnectUsers(value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// Lower-cases the name and removes hyphens, underscores and spaces, so "Conta-Azul"
        /// becomes "contaazul". Any name outside the six accepted providers returns an empty
        /// string, which IniciarReconexaoUsuario treats as refused.
        /// </summary>
        private static string NormalizarMarketingProvider(string? provider)
        {
            string normalized = (provider ?? string.Empty).Trim().ToLowerInvariant().Replace("-", string.Empty).Replace("_", string.Empty)
                .Replace(" ", string.Empty);
            if (normalized == "contaazul")
                return "contaazul";
            if (normalized == "nuvemshop")
                return "nuvemshop";
            return normalized is "bling" or "omie" or "olist" or "cobli" ? normalized : string.Empty;
        }

        private void EnsureMySqlOptionsSchema()
        {
            using SqliteConnection connection = new(fconexaocon());
            connection.Open();
            using SqliteCommand info = connection.CreateCommand();
            info.CommandText = "PRAGMA table_info(conexoes)";
            HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
            using (SqliteDataReader reader = info.ExecuteReader())
                while (reader.Read())
                    columns.Add(reader.GetString(1));

            if (!columns.Contains("mysql_ssl_none"))
            {
                using SqliteCommand alter = connection.CreateCommand();
                alter.CommandText = "ALTER TABLE conexoes ADD COLUMN mysql_ssl_none TEXT NOT NULL DEFAULT 'False'";
                alter.ExecuteNonQuery();
                // Only when the column is first added and mysql_tls12 exists are its values copied
                // across to the new column for every row.
                if (columns.Contains("mysql_tls12"))
                {
                    using SqliteCommand copy = connection.CreateCommand();
                    copy.CommandText = "UPDATE conexoes SET mysql_ssl_none=mysql_tls12";
                    copy.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes the flag as the text "True" or "False" to the row matching company, name and
        /// user. A null stored user compares as empty, so it matches a null input user, and when no
        /// row matches nothing changes.
        /// </summary>
        private void SaveMySqlOptions(IConexoesInput input, string company)
        {
            EnsureMySqlOptionsSchema();
            using SqliteConnection connection = new(fconexaocon());
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = @"UPDATE conexoes SET mysql_ssl_none=$sslNone
                WHERE empresa=$company AND nome=$name AND coalesce(usuario,'')=$user";
            command.Parameters.AddWithValue("$sslNone", input.mysql_ssl_none ? "True" : "False");
            command.Parameters.AddWithValue("$company", company);
            command.Parameters.AddWithValue("$name", input.nome ?? string.Empty);
            command.Parameters.AddWithValue("$user", input.usuario ?? string.Empty);
            command.ExecuteNonQuery();
        }


        /// <summary>
        /// Saves the first posted file into the upload folder under the application path and
        /// reports a status with a translated message. Exceptions, including a request with no
        /// file, come back as a false status carrying the exception message.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Upload()
        {
            try
            {
                IFormFile file = base.Request.Form.Files[0];
                // Extension checks match the end of the name and are case-sensitive,
                // so "DADOS.XLSX" is refused.
                if ((!file.FileName.EndsWith(".xlsx", StringComparison.Ordinal) 
                    & !file.FileName.EndsWith(".xls", StringComparison.Ordinal)) 
                    & !file.FileName.EndsWith(".csv", StringComparison.Ordinal)
                    & !file.FileName.EndsWith(".xml", StringComparison.Ordinal)
                )
                {
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Carregue arquivos xlsx ou csv ou xml!")));
                }
                var l = new List<string>();
                var vempresa = ContextManager.GetValue("lempresa") ?? "";
                if (!Directory.Exists($"{mpath("")}/upload")) { CreateDirectory1($"{mpath("")}/upload"); }
                // Only the last segment of the client-supplied name is kept, so "x/y/dados.csv" is
                // written as dados.csv in the upload folder; an empty or dot name is refused.
                string fileName = Path.GetFileName(file.FileName);
                if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                {
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Carregue arquivos xlsx ou csv ou xml!")));
                }
                var lpath = $"{mpath("")}/upload/{fileName}"; l.Add(lpath);
                // An empty string from sobe means success; any other text is returned as the error
                // message.
                string error = sobe(lpath, file).Result;
                if (error != "")
                {
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Erro ao subir imagem: " + error)));
                }
                return Json(new RespostaStatusMensagem<bool, string>(true, traduz("Arquivo carregado com sucesso!")));
            }
            catch (Exception ex)
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, ex.Message));
            }
        }
    }
}
