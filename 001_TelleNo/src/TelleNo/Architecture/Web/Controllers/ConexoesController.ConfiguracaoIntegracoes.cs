/*
 * Adds integration settings actions and JSON/text-to-DataTable helpers to the connections
 * controller. Each settings action takes the current company from ContextManager's "lempresa"
 * value and reads or writes keys in a per-company config_<empresa>.ini under mpath("") + "/TXTs/".
 * Credential values pass through Cifra on write and decifrar on read, so a provider's save and
 * load actions must use matching key names. Every save and load action first calls
 * IsIntegrationAdministrator. The Google and personal OneDrive login actions build an OAuth
 * authorization URL whose state packs the session context, and the logout actions blank tokens
 * held in service caches, the session, static DashboardConfig members or the INI file.
 */
using TelleNo.Architecture.Web.Services;
using BIWeb7.Architecture.Web;
using DevExpress.DataAccess.Excel;
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Xml;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        // ------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------
        /// <summary>
        /// Verifica se erro HTTP indica token revogado / inválido.
        /// Trata 401 e mensagens de “invalid credentials”.
        /// </summary>
        static bool TokenGoogleRecusado(Exception ex)
        {
            // A null Message is treated as empty so the checks below cannot throw. Any one of
            // three markers counts as a refusal; for example, a message containing "(401)
            // Unauthorized" already matches on the first test.
            var msg = ex.Message ?? "";
            return msg.Contains("401") ||
                   msg.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   msg.IndexOf("invalid credentials", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Parses the text once to learn the root kind. An array maps straight to rows, an object
        /// is tried as a one-row table, and any other root, such as a bare string or number, is
        /// rejected.
        /// </summary>
        private System.Data.DataTable GetDataTableJsonTeste(string json)
        {
            JToken token = JToken.Parse(json);

            // For [{"a":1},{"a":2}], Json.NET's DataTable conversion yields two rows with a column
            // named a. A null result becomes an empty table instead of null.
            if (token.Type == JTokenType.Array)
            {
                // Se o JSON for um array, deserialize-o para DataTable
                return JsonConvert.DeserializeObject<System.Data.DataTable>(token.ToString()) ?? new System.Data.DataTable();
            }
            else if (token.Type == JTokenType.Object)
            {
                // Wrapping {"a":1} as [{"a":1}] lets the same array conversion produce a single
                // row. When that conversion throws, the catch below takes over.
                try
                {
                    // Envolve o objeto em um array e tenta deserializar como DataTable
                    JArray jsonArray = new(token);
                    return JsonConvert.DeserializeObject<System.Data.DataTable>(jsonArray.ToString()) ?? new System.Data.DataTable();
                }
                catch (Exception)
                {
                    // The fallback reparses the original text and uses the first array found
                    // anywhere inside the object. This lets a wrapper such as {"items":[...]}
                    // still yield rows.
                    return this.GetDataTableFromJsonString(json);
                }
            }
            else
            {
                // This is Newtonsoft's JsonException, since System.Text.Json is not imported here.
                throw new JsonException("A resposta JSON deve ser um objeto ou array.");
            }
        }

        /// <summary>
        /// Flattens nested JSON into one table of strings by going through XML. Json.NET turns the
        /// content into records/record elements, DataSet.ReadXml infers one DataTable per nesting
        /// level, and the tables are then joined side by side row by row.
        /// </summary>
        public DataTable JsonToDataTable(string jsonContent)
        {
            // The records wrapper gives DeserializeXmlNode the single root property it needs. When
            // jsonContent is an array, each element becomes its own record element.
            var xmlnode = JsonConvert.DeserializeXmlNode("{records:{record:" + jsonContent + "}}");

            var docXml = new XmlDocument();
            docXml.LoadXml(xmlnode.InnerXml.Replace("<record>", "").Replace("</record>", ""));

            // The reader is built on xmlnode itself, so the record level is what ReadXml sees when
            // it infers the schema.
            var xmlReader = new XmlNodeReader(xmlnode);
            var dataSet = new DataSet();
            // Constraints are off during the read so inferred keys and relations cannot reject
            // rows while loading.
            dataSet.EnforceConstraints = false;

            dataSet.ReadXml(xmlReader);

            var columns = new List<string>();
            int nextableRow = 0;

            foreach (DataTable table in dataSet.Tables)
            {
                // Each loop removes index 0 until the collection is empty, because removal shrinks
                // the collection. The child's constraint is looked up by the relation's name
                // before the relation itself is removed.
                while (table.ChildRelations.Count > 0)
                {
                    DataRelation dr = table.ChildRelations[0];
                    dataSet.Tables[dr.ChildTable.TableName].Constraints.Remove(dr.RelationName);
                    dataSet.Relations.Remove(dr);
                }

                while (table.ParentRelations.Count > 0)
                {
                    dataSet.Relations.Remove(table.ParentRelations[0]);
                }

                // Clearing the remaining constraints, such as keys on inferred id columns, frees
                // those columns so RemoveAt can drop them.
                table.Constraints.Clear();

                // Only the exact name Record_Id is removed here. The header loop below also skips
                // any column whose lowercase name contains record_id, but keeps other link
                // columns.
                var index = table.Columns.IndexOf("Record_Id");

                if (index != -1)
                {
                    table.Columns.RemoveAt(index);
                }

                //Add columns name.
                foreach (DataColumn dc in table.Columns)
                {
                    // nextableRow counts the tables already seen. The first table keeps plain
                    // column names, while later tables get a "TableName/Column" prefix; for
                    // example, a nested address.city becomes "address/city".
                    if (nextableRow > 0)
                    {
                        if (!dc.ColumnName.ToLower().Contains("record_id"))
                        {
                            columns.Add(string.Concat(table.TableName, "/", dc.ColumnName));
                        }
                    }
                    else
                    {
                        if (!dc.ColumnName.ToLower().Contains("record_id"))
                        {
                            columns.Add(dc.ColumnName);
                        }
                    }
                }

                nextableRow++;
            }

            DataTable finalDataTable = new DataTable();

            // Created columns.
            foreach (var column in columns)
            {
                finalDataTable.Columns.Add(column);
            }

            // Row count comes from the first table. Rows are matched across tables only by
            // position, not by the removed relation ids, so rows past this count in other tables
            // are dropped.
            int ndataset = dataSet.Tables[0].Rows.Count;

            // Add rows.
            for (int rowIndex = 0; rowIndex <= ndataset - 1; rowIndex++)
            {
                DataRow dataRow = finalDataTable.NewRow();

                List<string> items = new List<string>();

                foreach (DataTable currentTable in dataSet.Tables)
                {
                    if (rowIndex >= currentTable.Rows.Count)
                    {
                        // A table with fewer rows adds one empty string per column of that table
                        // at this index.
                        items.AddRange(Enumerable.Repeat("", currentTable.Columns.Count));
                        continue;
                    }
                    DataRow row = currentTable.Rows[rowIndex];
                    foreach (var item in row.ItemArray)
                    {
                        // DBNull becomes "" and every other value is converted with ToString and
                        // trimmed, so every cell in the result is a string.
                        if (item != DBNull.Value)
                        {
                            items.Add(item.ToString().Trim());
                        }
                        else
                        {
                            items.Add("");
                        }
                    }
                }

                // ItemArray fills the columns by position and throws if items holds more values
                // than finalDataTable has columns.
                dataRow.ItemArray = items.ToArray();

                finalDataTable.Rows.Add(dataRow);
            }

            return finalDataTable;
        }

        /// <summary>
        /// Splits the whole file on Environment.NewLine into lines, then splits each line on the
        /// literal delimiter string. linhainicial is 1-based and picks the line that defines the
        /// columns.
        /// </summary>
        private DataTable LoadTextFromFileToDataTable(string path, string delimitter, bool header,
            int linhainicial)
        {
            //Open file and read the content.
            string fileContent = string.Empty;
            System.Data.DataTable dt = new System.Data.DataTable();

            if (System.IO.File.Exists(path))
            {
                fileContent = System.IO.File.ReadAllText(path);
            }
            else
            {
                // A missing file fails before any parsing starts, and the exception carries the
                // path.
                throw new FileNotFoundException("Could not find the file at " + path, path);
            }

            //Create lines by spliting the content with carriage return as identifier.
            string[] lines = fileContent.Split(new string[] { System.Environment.NewLine },
                StringSplitOptions.None);
            //Create headers by spliting the line with the delimitter.
            foreach (string headerText in lines[linhainicial - 1].Split(delimitter, StringSplitOptions.None))
            {
                // With header, the texts on that line become the column names. Without it, the
                // columns are named column1, column2 and so on; for example, "a;b;c" with
                // delimiter ";" gives three columns.
                dt.Columns.Add(header ? headerText : "column" + (dt.Columns.Count + 1));
            }

            //Read rest of the data after the header.
            int iniciolinha = (header ? linhainicial : linhainicial - 1);
            // Data starts at index linhainicial, the line after the header, or at linhainicial - 1
            // without a header so that line is read as data. For example, linhainicial 2 with a
            // header takes names from lines[1] and data from lines[2].
            for (int i = iniciolinha; i <= lines.Length - 1; i++)
            {
                System.Data.DataRow dr = dt.NewRow();
                // A line with fewer fields leaves its remaining columns unset, and a line with
                // more fields than columns throws. A file ending in a newline yields a final empty
                // line, which is added as a row whose first cell is empty.
                for (int j = 0; j <= lines[i].Split(delimitter, StringSplitOptions.None).Length - 1; j++)
                {
                    if (j <= dt.Columns.Count - 1)
                    {
                        dr[j] = lines[i].Split(delimitter, StringSplitOptions.None)[j];
                    }
                    else
                    {
                        throw new Exception("The number of columns on row " +
                            (i + (!header ? 1 : 0))
                            + " is greater than the amount of columns in the " +
                            (header ? "header." : "first row."));
                    }
                }

                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        /// Takes the first array found, in document order, anywhere under the root and builds one
        /// row per object element. The root must be an object, since JObject.Parse rejects an array
        /// root.
        /// </summary>
        public DataTable GetDataTableFromJsonString(string json)
        {
            JToken jt = JObject.Parse(json).Descendants().Where(d => d is JArray).FirstOrDefault();

            JArray jarr = new JArray();

            // Children<JObject>() visits only object elements, so scalar entries in the array are
            // skipped.
            foreach (JObject item in jt.Children<JObject>())
            {
                JObject jarrItem = new JObject();

                // Create new object to avoid inancestor exception
                foreach (JProperty column in item.Properties())
                {
                    // Nested objects and arrays are dropped so each row has only flat columns; for
                    // example, {"id":1,"tags":[...]} yields only id.
                    if (column.Value is JValue)
                    {
                        jarrItem.Add(column.Name, column.Value);
                    }
                }

                jarr.Add(jarrItem);
            }

            var retorno = JsonConvert.DeserializeObject<System.Data.DataTable>(jarr.ToString());
            return retorno;
        }

        // ============================================================
        // LOGIN GOOGLE
        // ============================================================
        // Gera a URL de autorização OAuth2.
        // POST /Conexoes/btnLogin → "https://accounts.google.com/..."
        [HttpPost]
        public string btnLogin()
        {
            // Captura o contexto atual do usuário (multi-empresa)
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            // login and modulo are captured so they can travel inside the OAuth state string, next
            // to the company.
            string login = ContextManager.GetValue("login") ?? "";
            string modulo = ContextManager.GetValue("modulo") ?? "";

            // Lê credenciais do INI da empresa
            string arq = "config_" + empresa + ".ini";
            // The keys read here are the ones SalvarConfigGoogle writes to the same file. An empty
            // company resolves to config_.ini.
            string caminho = mpath("") + "/TXTs/" + arq;
            string clientId = decifrar(cread(caminho, "google-clientid", "", 0), false, false, "");
            string clientSecret = decifrar(cread(caminho, "google-clientsecret", "", 0), false, false, "");
            string redirectUri = decifrar(cread(caminho, "google-urlredirect", "", 0), false, false, "");

            // Sessão identificadora (state)
            string viewBag = ContextManager.Getctx() ?? ViewBag.ctx?.ToString() ?? "";

            // Gera state aleatório para CSRF e grava em sessão
            string randomState = Guid.NewGuid().ToString("N");
            // Each call replaces the stored nonce with a fresh 32-character hex value, which also
            // leads the state. The resulting state has the form nonce|empresa|login|modulo|ctx.
            ContextManager.SetValue("google_oauth_state", randomState);

            // State enviado pro Google inclui o nonce + dados do contexto
            string state = $"{randomState}|{empresa}|{login}|{modulo}|{viewBag}";

            // Mantém estáticos sincronizados (compatibilidade)
            DashboardConfig.ClientID = clientId;
            // These are static members, so each call overwrites the values left by the previous
            // one, whatever its company.
            DashboardConfig.ClientSecret = clientSecret;
            DashboardConfig.RedirectUri = redirectUri;
            DashboardConfig.State = state;

            // Constrói URL via serviço dedicado
            string url = TelleNo.Architecture.Web.Services.GoogleTokenService.BuildAuthUrl(
                empresa, clientId, clientSecret, redirectUri, state);

            // The URL is returned as a bare string, not as JSON with a success flag.
            return url; // front-end faz window.location.href = <- retorno
        }

        // ============================================================
        // SALVAR CONFIG DO GOOGLE CLOUD
        // ============================================================
        // POST /Conexoes/SalvarConfigGoogle { googleClientId, googleClientSecret, googleUrlRedirect }
        [HttpPost]
        public ActionResult SalvarConfigGoogle([FromBody] GoogleApi gg)
        {
            // Non-administrators get Forbid and nothing is written.
            if (!IsIntegrationAdministrator()) return Forbid();
            try
            {
                if (!Directory.Exists(mpath("") + "/TXTs/"))
                {
                    Directory.CreateDirectory(mpath("") + "/TXTs/");
                }

                string googleClientId = gg.googleClientId;
                string googleClientSecret = gg.googleClientSecret;
                string googleUrlRedirect = gg.googleUrlRedirect;
                // allowUserReconnect is derived from the normalized list, so any
                // allowUserReconnect value in the body is ignored. An empty list turns reconnect
                // off.
                var reconnectUsers = NormalizeReconnectUsers(gg.reconnectUsers);
                bool allowUserReconnect = reconnectUsers.Count > 0;

                string empresa = ContextManager.GetValue("lempresa") ?? "";
                string arq = "config_" + empresa + ".ini";
                string caminho = mpath("") + "/TXTs/" + arq;

                // A null field is saved as Cifra of an empty string, so leaving a field out of the
                // body clears the stored value instead of keeping it.
                cwrite(caminho, "google-clientid", Cifra(googleClientId ?? "", ""), mpath("") + "/TXTs/");
                cwrite(caminho, "google-clientsecret", Cifra(googleClientSecret ?? "", ""), mpath("") + "/TXTs/");
                cwrite(caminho, "google-urlredirect", Cifra(googleUrlRedirect ?? "", ""), mpath("") + "/TXTs/");
                // The flag is stored as plain "true"/"false", while the user list goes through
                // SerializeReconnectUsers and Cifra. The read action recomputes the flag from the
                // list.
                cwrite(caminho, "google-allowuserreconnect", allowUserReconnect ? "true" : "false", mpath("") + "/TXTs/");
                cwrite(caminho, "google-reconnectusers", Cifra(SerializeReconnectUsers(reconnectUsers), ""), mpath("") + "/TXTs/");

                // Invalida cache de tokens: próxima requisição roda refresh sob a config nova.
                TelleNo.Architecture.Web.Services.GoogleTokenService.InvalidateCache(empresa);
            }
            catch (Exception ex)
            {
                // Any failure in the block, including directory creation and cache invalidation,
                // is logged and reported as success=false with the exception text.
                grava_log("Erro ao salvar", ex.Message, "", 0);
                return Json(new { success = false, message = ex.Message });
            }

            return Json(new { success = true });
        }

        [HttpPost]
        public GoogleApi ObterConfiguracoesGoogleDrive()
        {
            // Returns null both for non-administrators and on any exception, so callers get no
            // object in either case.
            if (!IsIntegrationAdministrator()) return null;
            try
            {
                string empresa = ContextManager.GetValue("lempresa") ?? "";
                string login = ContextManager.GetValue("login") ?? "";
                string modulo = ContextManager.GetValue("modulo") ?? "";
                string arq = "config_" + empresa + ".ini";
                string caminho = mpath("") + "/TXTs/" + arq;

                if (!Directory.Exists(mpath("") + "/TXTs/"))
                {
                    Directory.CreateDirectory(mpath("") + "/TXTs/");
                }

                // Reads the same three keys that SalvarConfigGoogle writes.
                string clientId = decifrar(cread(caminho, "google-clientid", "", 0), false, false, "");
                string clientSecret = decifrar(cread(caminho, "google-clientsecret", "", 0), false, false, "");
                string redirectUri = decifrar(cread(caminho, "google-urlredirect", "", 0), false, false, "");
                var reconnectUsers = ReadReconnectUsers(caminho, "google-reconnectusers");

                // allowUserReconnect is derived from the list count, the same way
                // SalvarConfigGoogle computes it.
                GoogleApi obj = new()
                {
                    googleClientId = clientId,
                    googleClientSecret = clientSecret,
                    googleUrlRedirect = redirectUri,
                    allowUserReconnect = reconnectUsers.Count > 0,
                    reconnectUsers = reconnectUsers
                };

                return obj;
            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message, "", 0);
                return null;
            }
        }

        [HttpPost]
        public ActionResult btnLogout()
        {
            // Limpa tokens em cache
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            // Clears this company's tokens in GoogleTokenService first, then blanks the session
            // and static copies. The stored client id, secret and redirect URI stay in the file.
            TelleNo.Architecture.Web.Services.GoogleTokenService.ClearTokens(empresa);

            // Mantém sessão por compat
            ContextManager.SetValue("google_access_token", "");
            ContextManager.SetValue("google_refresh_token", "");
            DashboardConfig.AccessToken = "";
            DashboardConfig.RefreshToken = "";

            return Json(new { success = true });
        }

        [HttpPost]
        public ActionResult SalvarConfigBeltaro([FromBody] BeltaroIntegrationConfig cfg)
        {
            // Same administrator check and per-company file as the Google settings, with this
            // integration's own key prefix.
            if (!IsIntegrationAdministrator()) return Forbid();
            try
            {
                string empresa = ContextManager.GetValue("lempresa") ?? "";
                string dir = mpath("") + "/TXTs/";
                string caminho = dir + "config_" + empresa + ".ini";

                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                cwrite(caminho, "beltaro-endpoint", Cifra(cfg.endpoint ?? "", ""), dir);
                // A missing usuario or senha falls back to a fixed default value, while the other
                // four keys fall back to empty.
                cwrite(caminho, "beltaro-usuario", Cifra(cfg.usuario ?? "beltaro_export", ""), dir);
                cwrite(caminho, "beltaro-senha", Cifra(cfg.senha ?? "beltaro_export", ""), dir);
                cwrite(caminho, "beltaro-portal", Cifra(cfg.portal ?? "", ""), dir);
                cwrite(caminho, "beltaro-chave", Cifra(cfg.chave ?? "", ""), dir);
                cwrite(caminho, "beltaro-grupo", Cifra(cfg.grupo ?? "", ""), dir);

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Unlike SalvarConfigGoogle, a failure here is returned without a grava_log entry.
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        public ActionResult ObterConfigBeltaro()
        {
            if (!IsIntegrationAdministrator()) return Forbid();
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            string caminho = mpath("") + "/TXTs/config_" + empresa + ".ini";

            // Returns the six values under the same keys that the save action above writes, each
            // passed through decifrar.
            return Json(new
            {
                endpoint = decifrar(cread(caminho, "beltaro-endpoint", "", 0), false, false, ""),
                usuario = decifrar(cread(caminho, "beltaro-usuario", "", 0), false, false, ""),
                senha = decifrar(cread(caminho, "beltaro-senha", "", 0), false, false, ""),
                portal = decifrar(cread(caminho, "beltaro-portal", "", 0), false, false, ""),
                chave = decifrar(cread(caminho, "beltaro-chave", "", 0), false, false, ""),
                grupo = decifrar(cread(caminho, "beltaro-grupo", "", 0), false, false, "")
            });
        }
        [HttpPost]
        public ActionResult SalvarConfigMicrosoft([FromBody] MicrosoftIntegrationConfig cfg)
        {
            if (!IsIntegrationAdministrator()) return Forbid();
            try
            {
                // provider "sharepoint", in any casing, selects prefix "sp"; any other value,
                // including null, selects "od". This lets SharePoint and OneDrive settings share
                // one file, for example as sp-tenantid and od-tenantid.
                string pfx = string.Equals(cfg.provider, "sharepoint", StringComparison.OrdinalIgnoreCase) ? "sp" : "od";
                string empresa = ContextManager.GetValue("lempresa") ?? "";
                string caminho = mpath("") + "/TXTs/config_" + empresa + ".ini";

                if (!Directory.Exists(mpath("") + "/TXTs/")) Directory.CreateDirectory(mpath("") + "/TXTs/");

                // Null fields are saved as Cifra of an empty string, which clears any earlier
                // value for that prefix.
                cwrite(caminho, pfx + "-tenantid", Cifra(cfg.tenantId ?? "", ""), mpath("") + "/TXTs/");
                cwrite(caminho, pfx + "-clientid", Cifra(cfg.clientId ?? "", ""), mpath("") + "/TXTs/");
                cwrite(caminho, pfx + "-clientsecret", Cifra(cfg.clientSecret ?? "", ""), mpath("") + "/TXTs/");
                cwrite(caminho, pfx + "-siteid", Cifra(cfg.siteId ?? "", ""), mpath("") + "/TXTs/");
                cwrite(caminho, pfx + "-driveid", Cifra(cfg.driveId ?? "", ""), mpath("") + "/TXTs/");

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        public ActionResult ObterConfigMicrosoft([FromBody] MicrosoftIntegrationConfig cfg)
        {
            if (!IsIntegrationAdministrator()) return Forbid();
            // Uses the same prefix rule as SalvarConfigMicrosoft, so the request must send the
            // provider value used when saving.
            string pfx = string.Equals(cfg.provider, "sharepoint", StringComparison.OrdinalIgnoreCase) ? "sp" : "od";
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            string caminho = mpath("") + "/TXTs/config_" + empresa + ".ini";

            return Json(new
            {
                tenantId = decifrar(cread(caminho, pfx + "-tenantid", "", 0), false, false, ""),
                clientId = decifrar(cread(caminho, pfx + "-clientid", "", 0), false, false, ""),
                clientSecret = decifrar(cread(caminho, pfx + "-clientsecret", "", 0), false, false, ""),
                siteId = decifrar(cread(caminho, pfx + "-siteid", "", 0), false, false, ""),
                driveId = decifrar(cread(caminho, pfx + "-driveid", "", 0), false, false, "")
            });
        }

        [HttpPost]
        public ActionResult btnLoginOneDrivePersonal()
        {
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            string login = ContextManager.GetValue("login") ?? "";
            string modulo = ContextManager.GetValue("modulo") ?? "";

            string caminho = mpath("") + "/TXTs/config_" + empresa + ".ini";
            // Reads the odpessoal- keys written by SalvarConfigOneDrivePersonal.
            string clientId = decifrar(cread(caminho, "odpessoal-clientid", "", 0), false, false, "");
            string clientSecret = decifrar(cread(caminho, "odpessoal-clientsecret", "", 0), false, false, "");
            string redirectUri = decifrar(cread(caminho, "odpessoal-redirecturi", "", 0), false, false, "");

            // Only the client id and redirect URI are required here, and an empty client secret
            // still lets the URL be built.
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(redirectUri))
            {
                return Json(new { success = false, message = "Configure Client ID e Redirect URI primeiro." });
            }

            var tokenSvc = new TelleNo.Architecture.Web.Services.OneDrivePersonalService(clientId, clientSecret, redirectUri);
            // The state begins with the fixed tag odpessoal, followed by company, login, module
            // and ctx separated by "|"; for example, "odpessoal|emp|usr|mod|ctx".
            string state = "odpessoal|" + empresa + "|" + login + "|" + modulo + "|" + (ContextManager.Getctx() ?? "");
            string url = tokenSvc.BuildAuthUrl(state);

            // The response wraps the URL in JSON with a success flag, unlike btnLogin, which
            // returns the bare string.
            return Json(new { success = true, url = url });
        }

        [HttpPost]
        public ActionResult btnLogoutOneDrivePersonal()
        {
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            string caminho = mpath("") + "/TXTs/config_" + empresa + ".ini";

            // Token keys for this provider are blanked in the company INI file and in the session.
            // The client settings stay.
            cwrite(caminho, "odpessoal-accesstoken", "", mpath("") + "/TXTs/");
            cwrite(caminho, "odpessoal-refreshtoken", "", mpath("") + "/TXTs/");
            ContextManager.SetValue("odpessoal_access_token", "");
            ContextManager.SetValue("odpessoal_refresh_token", "");

            return Json(new { success = true });
        }

        [HttpPost]
        public ActionResult SalvarConfigOneDrivePersonal([FromBody] OneDrivePersonalConfig cfg)
        {
            if (!IsIntegrationAdministrator()) return Forbid();
            try
            {
                string empresa = ContextManager.GetValue("lempresa") ?? "";
                string caminho = mpath("") + "/TXTs/config_" + empresa + ".ini";

                if (!Directory.Exists(mpath("") + "/TXTs/")) Directory.CreateDirectory(mpath("") + "/TXTs/");

                // A null field is stored as Cifra of an empty string, so leaving it out of the
                // body clears it.
                cwrite(caminho, "odpessoal-clientid", Cifra(cfg.clientId ?? "", ""), mpath("") + "/TXTs/");
                cwrite(caminho, "odpessoal-clientsecret", Cifra(cfg.clientSecret ?? "", ""), mpath("") + "/TXTs/");
                cwrite(caminho, "odpessoal-redirecturi", Cifra(cfg.redirectUri ?? "", ""), mpath("") + "/TXTs/");

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // The failure is logged under its own title and reported with success=false.
                grava_log("Erro ao salvar config OneDrive Pessoal", ex.Message, "", 0);
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        public ActionResult ObterConfigOneDrivePersonal()
        {
            if (!IsIntegrationAdministrator()) return Forbid();
            try
            {
                string empresa = ContextManager.GetValue("lempresa") ?? "";
                string caminho = mpath("") + "/TXTs/config_" + empresa + ".ini";

                return Json(new
                {
                    clientId = decifrar(cread(caminho, "odpessoal-clientid", "", 0), false, false, ""),
                    clientSecret = decifrar(cread(caminho, "odpessoal-clientsecret", "", 0), false, false, ""),
                    redirectUri = decifrar(cread(caminho, "odpessoal-redirecturi", "", 0), false, false, "")
                });
            }
            catch (Exception ex)
            {
                grava_log("Erro ao obter config OneDrive Pessoal", ex.Message, "", 0);
                // On failure the response keeps the same three properties, all empty, and carries
                // no success flag.
                return Json(new { clientId = "", clientSecret = "", redirectUri = "" });
            }
        }
    }
}
