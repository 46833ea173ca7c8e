/*
 * Provides this controller's endpoints for session checks, audio transcription, dashboard tab
 * deletion and accounting document upload, plus helpers that build the storage paths they use.
 * KeepAlive and verifica_sessao read Session values and config.ini and keep a LastKeepAlive
 * timestamp in ContextManager. setarodizio runs the SQL of a dashboard data source and stores the
 * joined result in ContextManager. SalvarAudio decodes the audio, picks one of three transcription
 * services and hands off to the matching request method. DeletarDashboard makes a hash-checked
 * backup before deleting. Upload validates and records a document under PdfAnalysisStoreLock, and
 * VisualizarDocumentoCentralContabil later serves it back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using DevExpress.DataAccess.Sql;



namespace TelleNo.Architecture.Web.Controllers
{

    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Reports whether the request still has a logged-in user: an empty login session value is
        /// logged as a dropped session and answers value=false, and any other value answers
        /// value=true.
        /// </summary>
        [HttpPost]
        public IActionResult verifica_sessao()
        {
            if (Session("login") == "")
            {
                grava_log("caiu sessao", "", "", 1);
                return Ok(new { value = false });
            }

            return Ok(new { value = true });
        }

        /// <summary>
        /// The timeout is enforced only when the psessao key in config.ini reads "true", trimmed
        /// and in any case. The answer carries timeout=true and a redirect once the minutes since
        /// the stored LastKeepAlive reach the configured limit, and value=false otherwise.
        /// </summary>
        [HttpPost]
        public IActionResult KeepAlive()
        {
            var configPath = mpathr() + "/config.ini";
            bool modoSessao = Strings.Trim(cread(configPath, "psessao", "")).Equals("true", StringComparison.OrdinalIgnoreCase);

            // Local time is used both to store and to compare. It is written in the round-trip "O"
            // format so that TryParse with RoundtripKind can read it back.
            var agora = DateTime.Now;

            // With session mode off, the timestamp is still refreshed on every call, so turning
            // the mode on later counts from the latest call.
            if (!modoSessao)
            {
                ContextManager.SetValue("LastKeepAlive", agora.ToString("O"));
                return Ok(new { value = false });
            }

            double minutosPermitidos = LerMinutosSessao(configPath);
            // A zero or negative setting, such as msessao=0, falls back to 60 minutes instead of
            // timing out every call at once.
            if (minutosPermitidos <= 0) minutosPermitidos = 60;

            string lastKeepAliveRaw = ContextManager.GetValue("LastKeepAlive");
            DateTime lastKeepAlive;
            // A missing or unreadable timestamp is treated as the start of the window: the current
            // time is stored and the call answers without a timeout.
            if (string.IsNullOrWhiteSpace(lastKeepAliveRaw) || !DateTime.TryParse(lastKeepAliveRaw, null, System.Globalization.DateTimeStyles.RoundtripKind, out lastKeepAlive))
            {
                ContextManager.SetValue("LastKeepAlive", agora.ToString("O"));
                return Ok(new { value = false });
            }

            // Example: with a limit of 30, a stored 10:00 and a current 10:31, 31 minutes have
            // elapsed, which is at least 30, so the client gets the redirect. The stored time is
            // not updated on this path or the one below, so the elapsed time keeps counting from
            // the value stored earlier.
            if ((agora - lastKeepAlive).TotalMinutes >= minutosPermitidos)
                return Ok(new { timeout = true, redirect = "/modulos_sair/modulos_sair" });

            return Ok(new { value = false });
        }

        /// <summary>
        /// Reads msessao, passing "60" as the fallback, and parses it with the invariant culture
        /// after turning commas into dots, so "1,5" and "1.5" both give 1.5 minutes. Text that
        /// doesn't parse gives 60.
        /// </summary>
        private double LerMinutosSessao(string configPath)
        {
            string minutosRaw = Strings.Trim(cread(configPath, "msessao", "60"));
            minutosRaw = minutosRaw.Replace(",", ".");

            double minutosPermitidos;
            if (double.TryParse(minutosRaw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out minutosPermitidos))
                return minutosPermitidos;

            return 60;
        }


        /// <summary>
        /// Loads the current dashboard XML, whose path is built from the lempresa, modulo and
        /// dashboardid session values. It runs the SQL of the data source whose name equals nomed
        /// and stores the first column of every returned row, joined by commas, under rodiziodados
        /// in ContextManager. When the file, data source or custom query is absent, nothing is
        /// stored and any earlier value stays.
        /// </summary>
        public void setarodizio(string nomed)
        {
            string fileDash = mpathr() + "/" + Session("lempresa") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + Session("dashboardid") + ".xml";
            DevExpress.DashboardCommon.Dashboard currentState = new DevExpress.DashboardCommon.Dashboard();
            if (System.IO.File.Exists(fileDash))
            {
                currentState.LoadFromXml(fileDash);

                foreach (var s in currentState.DataSources)
                {
                    if (s is DevExpress.DashboardCommon.DashboardSqlDataSource)
                    {
                        DevExpress.DashboardCommon.DashboardSqlDataSource dashBoardsqlds = s as DevExpress.DashboardCommon.DashboardSqlDataSource;
                        if (dashBoardsqlds.Name == nomed)
                        {
                            if (dashBoardsqlds.Queries.Count > 0)
                            {
                                // Only the first query of the data source is used, and only when
                                // it is a CustomSqlQuery.
                                var query = dashBoardsqlds.Queries[0];
                                if (query is CustomSqlQuery)
                                {
                                    CustomSqlQuery query1 = query as CustomSqlQuery;
                                    string sql = query1.Sql;
                                    string connection = dashBoardsqlds.ConnectionName;
                                    string con = reg_con(connection);
                                    // For SQL-type sessions, TrustServerCertificate=True is
                                    // appended unless the lowercased string already contains
                                    // "trustserver". This happens before the provider prefix below
                                    // is stripped.
                                    if (Session("tipo") == "SQL")
                                    {
                                        if (Strings.LCase(con).IndexOf("trustserver") == -1)
                                        {
                                            con = con + ";TrustServerCertificate=True;";
                                        }
                                    }
                                    // InStr and Mid are 1-based. Example:
                                    // "XpoProvider=MSSqlServer;Data Source=x" gives propI 1 and
                                    // the semicolon at 24, and Mid from 25 leaves "Data Source=x".
                                    // Everything up to that semicolon is dropped, including any
                                    // text before the key. With no semicolon after it, InStr
                                    // returns 0 and Mid from 1 keeps the whole string.
                                    int propI = Strings.InStr(Strings.LCase(con), "xpoprovider=");
                                    if (propI > 0)
                                    {
                                        int posproc = Strings.InStr(propI + 1, con, ";");
                                        con = Strings.Mid(con, posproc + 1);
                                    }
                                    // The Provider=SQLite prefix is added after the strip above,
                                    // so that step cannot remove it.
                                    string connectionStringType = acha_tipoc(Session("tipo"));
                                    if (connectionStringType == "SQLite")
                                    {
                                        con = "Provider=SQLite;" + con;
                                    }
                                    DataTable dtrodizio = ExecutaSQLDataTable(sql, con, connectionStringType, "", "", 0);
                                    if (dtrodizio != null)
                                    {
                                        string rodizioD = "";
                                        // Example: rows whose first column holds 3, 7 and 9
                                        // produce "3,7,9". An empty result produces an empty
                                        // string, which is still logged and stored.
                                        for (int x = 0; x <= dtrodizio.Rows.Count - 1; x++)
                                        {
                                            if (!string.IsNullOrEmpty(rodizioD)) { rodizioD = rodizioD + ","; }
                                            rodizioD = rodizioD + dtrodizio.Rows[x][0].ToString();
                                        }

                                        grava_log("rodiziodados", rodizioD, "", 0);
                                        ContextManager.SetValue("rodiziodados", rodizioD);

                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the autorizados table in the upload SQLite database with a composite key on
        /// projeto, usuario and empresa, copying every existing row and giving all of them the
        /// current lempresa value. The four statements run in one transaction, so a failure at any
        /// step rolls back to the old table. The rethrown exception is then discarded by the outer
        /// catch, so the caller gets no signal either way.
        /// </summary>
        private void ajustecampos()
        {
            try
            {
                using (var conn = new SQLiteConnection(fconexaoup()))
                {
                    conn.Open();

                    using (var transaction = conn.BeginTransaction())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            try
                            {
                                // 1. Criar nova tabela com a chave primária composta
                                cmd.CommandText = @"
                CREATE TABLE autorizados_new (
                    projeto TEXT NOT NULL,
                    usuario TEXT NOT NULL,
                    empresa TEXT NOT NULL DEFAULT '',
                    PRIMARY KEY (projeto, usuario, empresa)
                );";
                                cmd.ExecuteNonQuery();

                                // 2. Copiar os dados existentes, definindo a empresa atual
                                var vlempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

                                cmd.CommandText = @"
                INSERT INTO autorizados_new (projeto, usuario, empresa)
                SELECT projeto, usuario, @empresa as empresa FROM autorizados;";
                                // Every copied row gets the same value, and an absent lempresa
                                // becomes an empty string, matching the column default. Parameters
                                // are cleared afterwards so the later statements on this command
                                // carry none.
                                cmd.Parameters.AddWithValue("@empresa", vlempresa);
                                cmd.ExecuteNonQuery();
                                cmd.Parameters.Clear();

                                // 3. Remover tabela antiga
                                cmd.CommandText = "DROP TABLE autorizados;";
                                cmd.ExecuteNonQuery();

                                // 4. Renomear a nova tabela
                                cmd.CommandText = "ALTER TABLE autorizados_new RENAME TO autorizados;";
                                cmd.ExecuteNonQuery();

                                transaction.Commit();
                            }
                            catch
                            {
                                transaction.Rollback();
                                throw;
                            }
                        }
                    }
                }

            }
            catch { }
        }

        /// <summary>
        /// Decodes the base64 audio into a uniquely named .wav under temp in the working directory,
        /// picks a transcription service and returns the text in a respIA. Invalid base64 and HTTP
        /// failures on the OpenAI and Deepgram paths land in the outer catch, which returns
        /// status=false with the exception message appended.
        /// </summary>
        [HttpPost]
        public async Task<respIA> SalvarAudio([FromBody] SalvarAudioRequest req)
        {
            string audiono = req?.audioname;
            string Audiochunks = req?.chunks;
            if (string.IsNullOrWhiteSpace(Audiochunks))
            {
                return new respIA { status = false, result = "Áudio não recebido." };
            }

            string temp = null;
            string miaTrans = null;
            try
            {
                temp = Directory.GetCurrentDirectory() + "/temp";
                if (!Directory.Exists(temp))
                {
                    CreateDirectory1(temp);
                }

                // A new GUID per request gives each upload its own file name.
                string fileName = $"{Guid.NewGuid():N}_audio.wav";
                temp = Path.Combine(temp, fileName);
                try
                {
                    if (System.IO.File.Exists(temp)) { System.IO.File.Delete(temp); }
                }
                catch { }
                // Only the OpenAI path reads this file back; the Gemini and Deepgram paths work
                // from req.chunks.
                FileStream fs = new FileStream(temp, FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);
                var bytes = Convert.FromBase64String(Audiochunks);
                bw.Write(bytes);
                bw.Close();
                fs.Close();

                // The key is fetched before the service is known and is used only by the OpenAI
                // request.
                string apikeyaiusar = fgptkey(lempresa, Session("login"));

                // The service is chosen in order, with later steps winning: chatgpt by default,
                // gemini when a gemini key is selected, and chatgpt again when fchatgpt returns a
                // value. Next comes the per-user iamodeloselecionado_<login> config entry, which
                // the tipochaveia session value replaces when set. Example: with only a gemini key
                // and no config entry or session value, the result is gemini; a session value of
                // "Deepseek" gives deepseek.
                miaTrans = "chatgpt";
                if (ObterChaveIASelecionada("gemini") != "") { miaTrans = "gemini"; }
                if (fchatgpt() != "") { miaTrans = "chatgpt"; }

                string tpdsc = cread(mpathr() + "/config.ini", "iamodeloselecionado_" + Session("login"), "");
                string tpdsct = Session("tipochaveia");
                if (!string.IsNullOrEmpty(tpdsct))
                {
                    tpdsc = Strings.LCase(tpdsct).Trim();
                }
                if (!string.IsNullOrEmpty(tpdsc)) { miaTrans = Strings.LCase(tpdsc).Trim(); }

                if (miaTrans == "chatgpt")
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/audio/transcriptions");
                    request.Headers.Add("Authorization", $"Bearer {apikeyaiusar}");

                    using var multipartContent = new MultipartFormDataContent();
                    // The full temp path is passed as the multipart file name, and the model field
                    // is whisper-1.
                    multipartContent.Add(new StreamContent(System.IO.File.OpenRead(temp)), name: "file", temp);
                    multipartContent.Add(new StringContent("whisper-1"), name: "model");

                    request.Content = multipartContent;
                    HttpClient client = new HttpClient();

                    HttpResponseMessage response = await client.SendAsync(request);
                    // A non-success status throws here and is reported by the outer catch.
                    response.EnsureSuccessStatusCode();
                    var Content = await response.Content.ReadAsStringAsync();
                    var res = Content;
                    // Only row 0 is read: a column 0 other than "error" means success, and column
                    // 1 holds the text. A null table or an "error" row falls through to the
                    // generic failure answer, because miaTrans matches none of the later branches.
                    var dt = GetDataTable(res);
                    if (dt != null)
                    {
                        if (dt.Rows[0][0].ToString() != "error")
                        {
                            return new respIA() { status = true, result = snull(dt.Rows[0][1].ToString(), "") };
                        }
                    }
                }

                if (miaTrans == "gemini")
                {
                    // Gemini errors are caught here, so their message comes back without the "Erro
                    // ao gerar audio" prefix used for the other services.
                    try
                    {
                        var texto = await TranscreverGeminiChunksAsync(req.chunks, fgeminikey(lempresa, Session("login")));
                        return new respIA { status = true, result = texto };
                    }
                    catch (Exception ex)
                    {
                        return new respIA { status = false, result = ex.Message };
                    }
                }

                // The deepseek choice is answered by the Deepgram transcriber, using the key from
                // fdeepkey.
                if (miaTrans == "deepseek")
                {
                    var texto = await TranscreverDeepgramChunksAsync(req.chunks, fdeepkey(lempresa, Session("login")));
                    return new respIA { status = true, result = texto };
                }

                // Reached for an unrecognised service name or a failed OpenAI response.
                return new respIA()
                {
                    status = false,
                    result = "Erro ao gerar audio!"
                };
            }
            catch (Exception x)
            {
                return new respIA()
                {
                    status = false,
                    result = "Erro ao gerar audio: " + x.Message
                };
            }
            finally
            {
                // The temporary file that the OpenAI path uploads is removed once it is sent.
                try
                {
                    if (miaTrans == "chatgpt" && temp != null && System.IO.File.Exists(temp)) { System.IO.File.Delete(temp); }
                }
                catch { }
            }
        }
        /// <summary>
        /// Decodes the base64 audio and posts the raw bytes to Deepgram as audio/wav with Token
        /// authorization, asking for Brazilian Portuguese with smart formatting. A non-success
        /// status throws with the response body. On success, the transcript of the first
        /// alternative of the first channel is returned; a body lacking that path throws from
        /// GetProperty or the indexer.
        /// </summary>
        public async Task<string> TranscreverDeepgramChunksAsync(string chunks, string apikey)
        {
            if (string.IsNullOrWhiteSpace(chunks))
                throw new Exception("Chunks do áudio vazio.");

            var bytes = Convert.FromBase64String(chunks);

            using var client = new HttpClient();
            var url = "https://api.deepgram.com/v1/listen?model=nova-3&language=pt-BR&smart_format=true";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("Authorization", $"Token {apikey}");

            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");

            using var response = await client.SendAsync(request);

            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new Exception("Erro Deepgram: " + json);

            using var doc = System.Text.Json.JsonDocument.Parse(json);

            var transcript = doc.RootElement
                .GetProperty("results")
                .GetProperty("channels")[0]
                .GetProperty("alternatives")[0]
                .GetProperty("transcript")
                .GetString();

            return transcript;
        }
        /// <summary>
        /// Sends the base64 audio unchanged as inline_data, beside a Portuguese text prompt asking
        /// for only the transcript, in one generateContent request authenticated by the
        /// x-goog-api-key header. The text of the first part of the first candidate is returned,
        /// and a non-success status throws with the response body.
        /// </summary>
        public async Task<string> TranscreverGeminiChunksAsync(string chunks, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(chunks))
                throw new Exception("Chunks do áudio vazio.");

            // Anonymous types serialize with their property names exactly as written, which is how
            // the snake_case names inline_data and mime_type reach the JSON.
            var body = new
            {
                contents = new[]
                {
            new
            {
                parts = new object[]
                {
                    new {
                        text = "Transcreva este áudio em português do Brasil. Retorne apenas o texto transcrito."
                    },
                    new {
                        inline_data = new {
                            mime_type = "audio/wav",
                            data = chunks
                        }
                    }
                }
            }
        }
            };

            var json = System.Text.Json.JsonSerializer.Serialize(body);

            using var client = new HttpClient();

            var url = "https://generativelanguage.googleapis.com/v1beta/models/gemini-2.0-flash:generateContent";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("x-goog-api-key", apiKey);

            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request);
            var result = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new Exception("Erro Gemini: " + result);

            using var doc = JsonDocument.Parse(result);

            var text = doc.RootElement
                .GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts")[0]
                .GetProperty("text")
                .GetString();

            return text;
        }


        /// <summary>
        /// Deletes one dashboard tab, meaning its XML under DashboardWeb and its
        /// formatacoes/&lt;id&gt; folder, after copying both into a verified backup. If the backup
        /// or any delete throws, the catch returns value=false with the message, and a failed
        /// backup leaves both in place.
        /// </summary>
        [HttpPost]
        public IActionResult DeletarDashboard([FromBody] Prop dados)
        {
            // GetFileName keeps only the last path segment, so an id such as "../x" becomes "x"
            // before it is combined with the folder.
            string abaId = Path.GetFileName(Strings.Trim(dados?.dashboardId ?? ""));

            if (string.IsNullOrEmpty(abaId))
            {

                return Ok(new { value = false, message = "Não foi possível identificar a aba atual." });
            }

            try
            {
                string dashboardFolder = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/";
                string xmlPath = Path.Combine(dashboardFolder, abaId + ".xml");

                if (!System.IO.File.Exists(xmlPath))
                {
                    return Ok(new { value = false, message = "A aba selecionada não foi localizada." });
                }

                string projectPath = Path.GetFullPath(Path.Combine(mpath(""), "intranet", Session("modulo")));
                string formatPath = Path.Combine(projectPath, "formatacoes", abaId);
                // The backup must complete before the first delete; it throws on any path or hash
                // problem, which skips the deletes below.
                PreservarAbaAntesDeExcluir(projectPath, xmlPath, formatPath, abaId);

                System.IO.File.Delete(xmlPath);

                if (Directory.Exists(formatPath))
                    Directory.Delete(formatPath, true);

                // The dashboardid context value is cleared so that it no longer names the deleted
                // tab.
                ContextManager.SetValue("dashboardid", "");
            }
            catch (Exception e)
            {
                return Ok(new { value = false, message = "Erro ao deletar! " + e.Message });
            }

            return Ok(new { value = true, message = "Aba deletada com sucesso!" });
        }

        /// <summary>
        /// Copies the tab XML and every file of its formatting folder into a new
        /// BackupAbas/&lt;id&gt;_&lt;UTC time&gt;_&lt;guid&gt; folder under the project. The layout
        /// is DashboardWeb/&lt;id&gt;.xml and formatacoes/&lt;id&gt;/..., and each copy is checked
        /// by SHA-256 against its source. Every source and the destination are first checked to lie
        /// inside the project folder, and any failure throws and stops the backup.
        /// </summary>
        private static void PreservarAbaAntesDeExcluir(string projeto, string xml, string formatacoes, string id)
        {
            // Path comparison ignores case on Windows only, in line with how that platform matches
            // file names.
            var comparacao = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            projeto = Path.GetFullPath(projeto);
            var arquivos = new List<(string OrigemAbsoluta, string DestinoRelativo)>();

            // Only validates a path; the callers add the entries to arquivos. Both tests must
            // pass: a full path that leaves the project gives a relative path starting with "..",
            // or a rooted one when it is on another drive.
            void adicionar(string origem)
            {
                var caminho = Path.GetFullPath(origem);
                if (!caminho.StartsWith(projeto, comparacao))
                {
                    throw new InvalidOperationException("Caminho fora do projeto bloqueado.");
                }

                var relativo = Path.GetRelativePath(projeto, caminho);
                if (relativo == ".." || relativo.StartsWith(".." + Path.DirectorySeparatorChar) || relativo.StartsWith(".." + Path.AltDirectorySeparatorChar) || Path.IsPathRooted(relativo))
                {
                    throw new InvalidOperationException("Caminho relativo inválido.");
                }
            }

            // Each file keeps its path relative to origem under destino, so origem/a/b.json lands
            // at destino/a/b.json.
            void adicionarPasta(string origem, string destino)
            {
                foreach (var arquivo in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
                {
                    adicionar(arquivo);
                    var relativo = Path.GetRelativePath(origem, arquivo);
                    arquivos.Add((arquivo, Path.Combine(destino, relativo)));
                }
            }

            adicionar(xml);
            arquivos.Add((xml, Path.Combine("DashboardWeb", id + ".xml")));
            // The formatting folder is validated even when it doesn't exist; only an existing
            // folder contributes files.
            adicionar(formatacoes);
            if (Directory.Exists(formatacoes))
                adicionarPasta(formatacoes, Path.Combine("formatacoes", id));

            // Millisecond UTC time plus a GUID keeps the folder name unique, and Copy with
            // overwrite false throws rather than replace a file if a name did repeat.
            var destinoBackup = Path.Combine(projeto, "BackupAbas", id + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff") + "_" + Guid.NewGuid().ToString("N"));
            adicionar(destinoBackup);

            foreach (var item in arquivos)
            {
                var destino = Path.Combine(destinoBackup, item.DestinoRelativo);
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                System.IO.File.Copy(item.OrigemAbsoluta, destino, false);

                using var origemArquivo = System.IO.File.OpenRead(item.OrigemAbsoluta);
                using var backupArquivo = System.IO.File.OpenRead(destino);
                // Both streams are hashed from their start, so a copy that differs in any byte or
                // in length fails the check. After a failure, copies already written stay in the
                // backup folder.
                if (!System.Security.Cryptography.SHA256.HashData(origemArquivo).SequenceEqual(System.Security.Cryptography.SHA256.HashData(backupArquivo)))
                {
                    throw new IOException("Falha ao verificar o backup da aba. Exclusão cancelada.");
                }
            }
        }

        /// <summary>
        /// Takes the first run of digits in name and, while it is longer than six digits, cuts six
        /// digits off the end. Example: "aba123456789" gives "123456789", then "123", so the result
        /// is 123; "x12345678901234" goes from 14 digits to 8 to 2, giving 12. A name with no
        /// digits gives 0. At most six digits remain, so the parse always fits an int.
        /// </summary>
        private static int ExtrairIdRaiz(string name)
        {
            var match = System.Text.RegularExpressions.Regex.Match(name, @"\d+");
            if (!match.Success)
            {
                return 0;
            }

            var valor = match.Value;
            while (valor.Length > 6)
            {
                valor = valor.Substring(0, valor.Length - 6);
            }

            return int.TryParse(valor, out var id) ? id : 0;
        }

        /// <summary>
        /// Accepts a document for a chosen company folder and month, saves it under upload with a
        /// GUID name, and appends a PdfUploadRecord to the registros store. Reads and writes of the
        /// company, month and record stores happen under PdfAnalysisStoreLock.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Upload(
            [FromForm] IFormFile file,
            [FromForm] string tipoDocumento,
            [FromForm] string competencia,
            [FromForm] string empresaPastaId,
            [FromForm] string mesAnoPasta)
        {
            if (!OperadorCentralContabil(Session("login")))
            {
                return StatusCode(403, "Somente o usuário contábil ou administrador pode enviar documentos.");
            }

            if (file == null || file.Length == 0)
            {
                return BadRequest("Arquivo não enviado.");
            }

            CentralContabilEmpresa empresaPasta;
            lock (PdfAnalysisStoreLock)
            {
                // The company id is trimmed and compared ignoring case, and a null id is treated
                // as empty.
                empresaPasta = LerEmpresasCentralContabil()
                    .FirstOrDefault(item => string.Equals(item.Id, (empresaPastaId ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            }

            if (empresaPasta == null)
            {
                return BadRequest("Selecione a empresa que receberá o documento.");
            }

            mesAnoPasta = (mesAnoPasta ?? "").Trim();
            // Only yyyy-MM with years 2000 to 2099 passes: "2024-07" is accepted, while "2024-13"
            // and "1999-12" are rejected.
            var formatoMes = new System.Text.RegularExpressions.Regex(@"^20\d{2}-(0[1-9]|1[0-2])$");
            if (!formatoMes.IsMatch(mesAnoPasta))
            {
                return BadRequest("Selecione o mês que receberá o documento.");
            }

            // The month is added to the saved list before the size, extension and PDF checks, so a
            // file rejected below still leaves its month registered.
            lock (PdfAnalysisStoreLock)
            {
                var meses = LerMesesCentralContabil();
                if (!meses.Contains(mesAnoPasta, StringComparer.Ordinal))
                {
                    meses.Add(mesAnoPasta);
                    SalvarMesesCentralContabil(meses);
                }
            }

            // The limit is 30 × 1024 × 1024 = 31,457,280 bytes.
            if (file.Length > 30 * 1024 * 1024)
            {
                return BadRequest("O documento deve ter no máximo 30 MB.");
            }

            // GetFileName drops any directory part of the client-supplied name. That name is kept
            // only in the record; the stored file is named by the GUID.
            var nomeOriginal = Path.GetFileName(file.FileName ?? "documento");
            var extensao = Path.GetExtension(nomeOriginal).ToLowerInvariant();
            var extensoesPermitidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".xlsx", ".xls", ".csv", ".txt" };
            if (!extensoesPermitidas.Contains(extensao))
            {
                return BadRequest("Envie um arquivo PDF, Excel, CSV ou TXT.");
            }

            var id = Guid.NewGuid().ToString("N");
            var fileName = id + extensao;

            string pasta = Path.Combine(mpath(""), "upload");

            Directory.CreateDirectory(pasta);

            var fullPath = Path.Combine(pasta, fileName);

            // Only PDFs get a content check: the first five bytes must be the ASCII text %PDF-,
            // and a file shorter than five bytes fails too. The header stream is disposed before
            // the full copy reads the upload again.
            if (extensao == ".pdf")
            {
                using (var cabecalho = file.OpenReadStream())
                {
                    var assinatura = new byte[5];
                    var lidos = await cabecalho.ReadAsync(assinatura, 0, assinatura.Length);
                    if (lidos < assinatura.Length || System.Text.Encoding.ASCII.GetString(assinatura) != "%PDF-")
                    {
                        return BadRequest("O arquivo enviado não parece ser um PDF válido.");
                    }
                }
            }

            using (var stream = System.IO.File.Create(fullPath))
            {
                await file.CopyToAsync(stream);
            }
            // The company is checked again because it may have been removed while the file was
            // written outside the lock. In that case the saved file is deleted and 409 is
            // returned.
            lock (PdfAnalysisStoreLock)
            {
                if (!LerEmpresasCentralContabil().Any(item => string.Equals(item.Id, empresaPasta.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    System.IO.File.Delete(fullPath);
                    return StatusCode(409, "A empresa foi removida durante o envio. Selecione outra empresa e envie novamente.");
                }

                // Holding the lock across the read, append and save keeps uploads that take this
                // lock from losing each other's entries.
                var registros = LerRegistros();
                registros.Add(new PdfUploadRecord
                {
                    Id = id,
                    NomeArquivo = nomeOriginal,
                    TipoDocumento = string.IsNullOrWhiteSpace(tipoDocumento) ? "AUTO" : tipoDocumento,
                    Competencia = competencia ?? "",
                    Usuario = Session("login"),
                    Empresa = (Session("lempresa") ?? "").Trim(),
                    Projeto = ProjetoCentralContabil(),
                    EmpresaPastaId = empresaPasta.Id,
                    EmpresaPastaNome = empresaPasta.Nome,
                    MesAnoPasta = mesAnoPasta,
                    DataHora = DateTime.Now,
                    NomeArquivoFisico = fileName,
                    Analises = new List<PdfAnalysisRecord>()
                });
                SalvarRegistros(registros);
            }

            // pdfUrl points at VisualizarDocumentoCentralContabil with the escaped id, and it is
            // empty for other file types.
            return Ok(new
            {
                analysisId = id,
                fileName = nomeOriginal,
                pdfUrl = extensao == ".pdf" ? "/DefaultWeb/VisualizarDocumentoCentralContabil?docId=" + Uri.EscapeDataString(id) : "",
                isPdf = extensao == ".pdf"
            });
        }

        /// <summary>
        /// Serves a stored PDF only when the record exists and AcessoCentralContabil grants
        /// VerDocumento to the current login. Every refusal, including a non-PDF or missing file,
        /// answers 404.
        /// </summary>
        [HttpGet]
        public IActionResult VisualizarDocumentoCentralContabil(string docId)
        {
            var registro = LerRegistros().FirstOrDefault(item => item.Id == docId);
            var acesso = AcessoCentralContabil(registro, Session("login"));
            if (registro == null || acesso == null || !acesso.VerDocumento)
            {
                return NotFound();
            }

            // Only the file-name part of the stored name is used, so the path resolves inside the
            // upload folder.
            var nomeArquivo = Path.GetFileName(registro.NomeArquivoFisico ?? "");
            if (string.IsNullOrWhiteSpace(nomeArquivo) || !string.Equals(Path.GetExtension(nomeArquivo), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return NotFound();
            }

            var caminhoArquivo = Path.Combine(mpath(""), "upload", nomeArquivo);
            if (!System.IO.File.Exists(caminhoArquivo))
            {
                return NotFound();
            }

            // no-store stops browsers and proxies from caching the document, and range processing
            // lets PDF viewers fetch parts of the file with Range requests.
            Response.Headers["Cache-Control"] = "private, no-store";
            var resultado = new PhysicalFileResult(caminhoArquivo, "application/pdf")
            {
                EnableRangeProcessing = true
            };
            return resultado;
        }

        /// <summary>
        /// Builds the per-module folder intranet/&lt;modulo&gt;/uploads under mpath(""). It is
        /// created on every call, so each path helper below returns a path whose folder exists.
        /// </summary>
        private string UploadFolder()
        {
            string module = Session("modulo");
            string folder = Path.Combine(mpath(""), "intranet", module, "uploads");

            Directory.CreateDirectory(folder);

            return folder;
        }

        private string JsonPath()
        {
            return Path.Combine(UploadFolder(), "registros.json");
        }

        private string UsuariosContabeisPath()
        {
            return Path.Combine(UploadFolder(), "usuarios-contabeis.json");
        }


        private string FonteDadosCentralContabilPath()
        {
            return Path.Combine(UploadFolder(), "fonte-dados-central-contabil.json");
        }

        private string IndicadoresFonteDadosCentralContabilPath()
        {
            return Path.Combine(UploadFolder(), "indicadores-fonte-dados-central-contabil.json");
        }

        private string CalculosFonteDadosCentralContabilPath()
        {
            return Path.Combine(UploadFolder(), "calculos-fonte-dados-central-contabil.json");
        }

        private string PeriodosFonteDadosCentralContabilPath()
        {
            return Path.Combine(UploadFolder(), "periodos-fonte-dados-central-contabil.json");
        }

        private string CacheSaldosCentralContabilFolder()
        {
            return Path.Combine(UploadFolder(), "cache-saldos-central-contabil-v2");
        }

        private string ApresentacoesFonteDadosCentralContabilPath()
        {
            return Path.Combine(UploadFolder(), "apresentacoes-fonte-dados-central-contabil.json");
        }

        private string ResumosIaFonteDadosCentralContabilPath()
        {
            return Path.Combine(UploadFolder(), "resumos-ia-fonte-dados-central-contabil.json");
        }

        private string EmpresasCentralContabilPath()
        {
            return Path.Combine(UploadFolder(), "empresas-central-contabil.json");
        }

        /// <summary>
        /// Unlike the other stores, this path sits directly under intranet and is shared by all
        /// modules.
        /// </summary>
        private string EmpresasCentralContabilLegacyPath()
        {
            return Path.Combine(mpath(""), "intranet", "empresas-central-contabil.json");
        }

        /// <summary>
        /// Lowercases the project name and drops everything except a-z and 0-9 before comparing, so
        /// "Central_Contabil" and "central contabil" both match "centralcontabil".
        /// </summary>
        private bool ProjetoLegadoCentralContabil()
        {
            var normalizado = System.Text.RegularExpressions.Regex.Replace(ProjetoCentralContabil().ToLowerInvariant(), "[^a-z0-9]", "");
            return string.Equals(normalizado, "centralcontabil", StringComparison.Ordinal);
        }

        private string MesesCentralContabilPath()
        {
            return Path.Combine(UploadFolder(), "meses-central-contabil.json");
        }

        /// <summary>
        /// A missing file or unreadable JSON gives an empty list. Only entries matching yyyy-MM
        /// with a 20xx year are kept, without duplicates, sorted newest first; ordinal order works
        /// because the format has a fixed width. Example: ["2023-11","2024-02","bad","2024-02"]
        /// becomes ["2024-02","2023-11"], and null entries are dropped.
        /// </summary>
        private List<string> LerMesesCentralContabil()
        {
            var caminho = MesesCentralContabilPath();
            if (!System.IO.File.Exists(caminho))
            {
                return new List<string>();
            }

            try
            {
                var formatoMes = new System.Text.RegularExpressions.Regex(@"^20\d{2}-(0[1-9]|1[0-2])$");
                return (System.Text.Json.JsonSerializer.Deserialize<List<string>>(System.IO.File.ReadAllText(caminho)) ?? new List<string>())
                    .Where(mes => formatoMes.IsMatch(mes ?? ""))
                    .Distinct(StringComparer.Ordinal)
                    .OrderByDescending(mes => mes, StringComparer.Ordinal)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
