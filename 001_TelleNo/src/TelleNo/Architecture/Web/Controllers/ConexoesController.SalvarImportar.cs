/*
 * Handles four actions for the connections screen: storing an uploaded file in a per-company input
 * folder, redirecting back, saving a connection row, and importing usage statistics from another
 * SQLite database. The company value read from ContextManager under "lempresa" picks the upload
 * folders and scopes each saved connection row. Saving checks type-specific options, runs
 * credentials through Cifra for the SharePoint and OneDrive Excel types, and upserts with literals
 * quoted by EscapaSql. It then re-reads the row before storing JSON or MySQL extras. Importing
 * attaches the source file, lines up the login-ip column, and replaces one company's rows inside a
 * transaction.
 */
using Microsoft.AspNetCore.Mvc;

using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Hangfire;
using Hangfire.States;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Security.Cryptography;
using RestSharp;
using TelleNo.Architecture.Web.Services;
using System.Text.Json;
using System.Data.SQLite;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        /// <summary>
        /// Needs at least one posted form file, because only Files[0] is read. It answers with JSON
        /// carrying a success flag and a message, not with an HTTP error.
        /// </summary>
        public async Task<IActionResult> UploadArquivo()
        {
            // A missing company value becomes "default", so uploads with no company context still
            // get a folder name; surrounding spaces are removed first.
            string nomepasta = ContextManager.GetValue("lempresa")?.Trim() ?? "default";

            string destinoDir = Path.Combine(full_path, nomepasta, "temp"); // Caminho da pasta temporária
            // The temp and data paths are stored in ContextManager, so later requests in the same
            // context can find them without recomputing.
            ContextManager.SetValue("destinoDir", destinoDir);

            string destino_bin = Path.Combine(dadosbi_path, nomepasta);
            ContextManager.SetValue("destino_bin", destino_bin);

            if (!Directory.Exists(destinoDir))
            {
                Directory.CreateDirectory(destinoDir); // Cria a pasta se não existir
            }

            var file = Request.Form.Files[0];
            // GetFileName drops any directory part of the client name, so "a/b/report.xlsx"
            // becomes "report.xlsx"; a null name becomes "" and is rejected below.
            string novo_nome = Path.GetFileName(file.FileName ?? string.Empty);
            // "." and ".." would resolve to a folder rather than a file inside the input folder,
            // so they get the same rejection as an empty name.
            if (string.IsNullOrEmpty(novo_nome) || novo_nome == "." || novo_nome == "..")
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Nome de arquivo inválido!")));
            }
            string filePath = Path.Combine(destinoDir, novo_nome);

            // Files are written under destino_bin\input, which is created on first use.
            string inputdir = Path.Combine(destino_bin, "input");
            DirectoryInfo di = new DirectoryInfo(inputdir);
            if (!di.Exists)
            {
                di = Directory.CreateDirectory(inputdir);
            }

            string inputfile = Path.Combine(destino_bin, "input", novo_nome);
            // Both sides are made absolute, and the trailing separators are removed from the
            // folder path, so that the comparison below matches GetDirectoryName output, which has
            // no trailing separator.
            string inputdirCompleto = Path.GetFullPath(inputdir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string pastaDoArquivo = Path.GetDirectoryName(Path.GetFullPath(inputfile));
            // A name is accepted only if its resolved parent folder is exactly the input folder,
            // compared case-sensitively. For example, "x.csv" resolves to input\x.csv, whose
            // parent equals inputdirCompleto.
            if (!string.Equals(pastaDoArquivo, inputdirCompleto, StringComparison.Ordinal))
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Nome de arquivo inválido!")));
            }
            // FileMode.Create overwrites an existing file with the same name instead of failing.
            using (var stream = new FileStream(inputfile, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }

            ActionResult actionresult = Json(new RespostaStatusMensagem<bool, string>(true, "OK"));

            return actionresult;
        }

        [HttpPost]
        public ActionResult btnVoltar()
        {
            // Only the query value "relatorio" returns to the report page; any other value, or
            // none, goes to Defaultweb.
            if (!string.IsNullOrEmpty(Request.Query["s"]) && Request.Query["s"] == "relatorio")
            {
                return Redirect("~/Relatorio");
            }
            else
            {
                return Redirect("~/Defaultweb");
            }
        }

        /// <summary>
        /// Upserts one connection keyed by name, company and user, then confirms the write before
        /// saving type-specific options. Any exception, including failed option validation, is
        /// logged and returned as a false status with the exception message.
        /// </summary>
        [HttpPost]
        public ActionResult btnSalvar([FromBody] IConexoesInput IConexoes)
        {
            ActionResult actionresult;
            try
            {
                // The MySQL options schema is ensured before anything else, so SaveMySqlOptions
                // further down can rely on it.
                this.EnsureMySqlOptionsSchema();

                // These two context entries are cleared on every save, whether or not the save
                // succeeds.
                ContextManager.SetValue("nn", null);
                ContextManager.SetValue("dsto", null);

                string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                // A null user becomes "", so connections saved without a user all share the same
                // empty-user key.
                string usuario = IConexoes.usuario ?? string.Empty;
                string nome = IConexoes.nome;
                string tipo = IConexoes.tipo;

                // Validate is expected to throw on bad JSON API options; the throw lands in the
                // catch below, so nothing is written to the database.
                if (tipo == "json" && IConexoes.json_options != null)
                {
                    TelleNo.Architecture.Web.Services.JsonApiOptions.Parse(IConexoes.json_options).Validate();
                }
                if (tipo == "json" && IConexoes.json_log_email != null)
                {
                    // The returned address replaces the input value, so what SaveJsonOptions
                    // stores later is the validated form.
                    IConexoes.json_log_email = TelleNo.Architecture.Web.Services.JsonSyncEmail.ValidateAddress(
                        IConexoes.json_log_email);
                }

                // These text fields arrive URL-encoded and are decoded before storage; login and
                // senha are taken as sent.
                string servidor = HttpUtility.UrlDecode(IConexoes.servidor);
                string datasource = HttpUtility.UrlDecode(IConexoes.datasource);
                string login = IConexoes.login;
                string senha = IConexoes.senha;
                string linhainicial = HttpUtility.UrlDecode(IConexoes.linhainicial);
                string ncontador = HttpUtility.UrlDecode(IConexoes.ncontador);
                bool bget = IConexoes.bget;
                bool btoken = IConexoes.btoken;
                string autenticacao = HttpUtility.UrlDecode(IConexoes.autenticacao);
                string template = HttpUtility.UrlDecode(IConexoes.template);
                string campochave = HttpUtility.UrlDecode(IConexoes.campochave);
                string camporesult = HttpUtility.UrlDecode(IConexoes.camporesult);
                string campoarray = HttpUtility.UrlDecode(IConexoes.campoarray);
                string incremento = HttpUtility.UrlDecode(IConexoes.incremento);
                string separador = HttpUtility.UrlDecode(IConexoes.separador);
                string parameters = HttpUtility.UrlDecode(IConexoes.parameters);
                string pheader = HttpUtility.UrlDecode(IConexoes.pheader);
                string cstring = HttpUtility.UrlDecode(IConexoes.cstring);
                string mask_data = HttpUtility.UrlDecode(IConexoes.mask_data);
                string depara = HttpUtility.UrlDecode(IConexoes.depara);

                // --- cifra sensíveis antes de salvar ---
                if (tipo == "Excel - SharePoint" ||
                    tipo == "Excel - OneDrive" ||
                    tipo == "Excel - OneDrive Pessoal")
                {
                    // For the cloud Excel types, null credentials become "" before Cifra, so the
                    // stored columns receive Cifra's output even when the user left a field blank.
                    servidor = Cifra(servidor ?? "");
                    login = Cifra(login ?? "");
                    senha = Cifra(senha ?? "");
                    cstring = Cifra(cstring ?? "");
                }

                // The name may hold only ASCII letters, digits and underscores. It is the only
                // value placed in the SQL below without EscapaSql, and the pattern leaves no quote
                // character in it.
                if (!Regex.IsMatch(nome, @"^[A-Za-z0-9_]+$"))
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz("NOME da conexão não pode conter acentos, espaços, traços!")));

                if (nome == null || nome == "")
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Digite um NOME para a conexão!")));

                // The same lookup is reused after the write, to check that the row now exists.
                string strsql = "Select * from conexoes where nome='" + nome + "' and empresa='" + EscapaSql(empresa) + "' and usuario='" + EscapaSql(usuario) + "'";

                DataTable dt1 = this.ExecutaSQLDataTable(strsql, this.fconexaocon(), "sqlite", "", "");
                this.grava_log("sqlu", strsql, "", 0);

                if (dt1 == null || dt1.Rows.Count == 0)
                {
                    // bget and btoken are stored as the text "True" or "False" from
                    // bool.ToString().
                    var strsqlc = "Insert into conexoes (nome, empresa, usuario, tipo, servidor, datasource, login, senha, linhainicial, ncontador, incremento,separador, cstring, parameters,pheader,mask_data, campochave, camporesult, campoarray, template, bget, btoken, autenticacao, depara) values ('" + nome + "','" + EscapaSql(empresa) + "','" + EscapaSql(usuario) + "','" + EscapaSql(tipo) + "','" + EscapaSql(servidor) + "','" + EscapaSql(datasource) + "','" + EscapaSql(login) + "','" + EscapaSql(senha) + "','" + EscapaSql(linhainicial) + "','" + EscapaSql(ncontador) + "','" + EscapaSql(incremento) + "','" + EscapaSql(separador) + "','" + EscapaSql(cstring) + "','" + EscapaSql(parameters) + "','" + EscapaSql(pheader) + "','" + EscapaSql(mask_data) + "','" + EscapaSql(campochave) + "','" + EscapaSql(camporesult) + "','" + EscapaSql(campoarray) + "','" + EscapaSql(template) + "','" + bget.ToString() + "','" + btoken.ToString() + "','" + EscapaSql(autenticacao) + "','" + EscapaSql(depara) + "')";
                    string vRetorno = this.rodascalar(strsqlc, this.fconexaocon(), "sqlite");
                    // rodascalar's result counts as an error message whenever it is not empty, and
                    // that text is returned to the client as the failure message.
                    if (vRetorno != "")
                    {
                        return Json(new RespostaStatusMensagem<bool, string>(false, vRetorno));
                    }
                }
                else
                {
                    // A senha só é substituída quando preenchida.
                    var senhaSql = "";

                    // A blank password leaves the stored one unchanged, so the form can be saved
                    // without typing the password again.
                    if (senha != "" && senha != null)
                    {
                        senhaSql = ",senha = '" + EscapaSql(senha) + "'";
                    }

                    var strsqlc = "Update conexoes set tipo='" + EscapaSql(tipo) + "',servidor='" + EscapaSql(servidor) + "',datasource='" + EscapaSql(datasource) + "',login='" + EscapaSql(login) + "'" + senhaSql + ",linhainicial='" + EscapaSql(linhainicial) + "',ncontador='" + EscapaSql(ncontador) + "',incremento='" + EscapaSql(incremento) + "',separador='" + EscapaSql(separador) + "',cstring='" + EscapaSql(cstring) + "',parameters='" + EscapaSql(parameters) + "',pheader='" + EscapaSql(pheader) + "',mask_data='" + EscapaSql(mask_data) + "', campochave='" + EscapaSql(campochave) + "',camporesult='" + EscapaSql(camporesult) + "',campoarray='" + EscapaSql(campoarray) + "',template='" + EscapaSql(template) + "',bget='" + bget.ToString() + "',btoken='" + btoken.ToString() + "',autenticacao='" + EscapaSql(autenticacao) + "',depara='" + EscapaSql(depara) + "' where nome='" + nome + "' and empresa='" + EscapaSql(empresa) + "' and usuario='" + EscapaSql(usuario) + "'";
                    string vRetorno = this.rodascalar(strsqlc, this.fconexaocon(), "sqlite");

                    if (vRetorno != "")
                    {
                        return Json(new RespostaStatusMensagem<bool, string>(false, vRetorno));
                    }
                }

                // Verificação independente do retorno do UPSERT acima: confirma que a conexão foi gravada.
                DataTable dtCheck = this.ExecutaSQLDataTable(strsql, this.fconexaocon(), "sqlite", "", "");
                // Re-reading the row catches a write that reported no error but left nothing
                // stored; this case is logged at level 1 before the failure is returned.
                if (dtCheck == null || dtCheck.Rows.Count == 0)
                {
                    this.grava_log("btnSalvar conexao nao persistida", $"nome={nome}; empresa={empresa}; usuario={usuario}", "", 1);
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz("A conexão não foi gravada. Tente novamente e, se o problema continuar, consulte o log.")));
                }

                // The type check here is case-sensitive, unlike the MySQL check below. Options are
                // saved only if options or a log email were sent.
                if (tipo == "json")
                {
                    if (IConexoes.json_options != null || IConexoes.json_log_email != null)
                    {
                        this.SaveJsonOptions(IConexoes, empresa);
                    }
                }

                // "MySQL", "mysql" and any other casing all trigger saving the MySQL options.
                if (string.Equals(tipo, "mysql", StringComparison.OrdinalIgnoreCase))
                {
                    this.SaveMySqlOptions(IConexoes, empresa);
                }

                actionresult = Json(new RespostaStatusMensagem<bool, string>(true, traduz("Salvo com sucesso!")));
            }
            catch (Exception ex)
            {
                this.grava_log("Erro btnSalvar conexao", ex.ToString(), "", 1);
                // The exception message is appended to the translated prefix, so the user sees the
                // underlying reason.
                actionresult = Json(new RespostaStatusMensagem<bool, string>(false, traduz("Erro ao salvar: ") + ex.Message));
            }

            return actionresult;
        }

        /// <summary>
        /// Replaces every statistics row for one company with the rows from estatistica.db in the
        /// posted folder. The posted connection name serves as the company value in both the delete
        /// and the copy.
        /// </summary>
        [HttpPost]
        public ActionResult importar([FromBody] IConexoesInput IConexoes)
        {

            string vv = Path.Combine(IConexoes.pasta, "estatistica.db");
            // The source is required to be a file named estatistica.db directly inside the posted
            // folder.
            if (!System.IO.File.Exists(vv))
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, "Pasta V5 nao encontrada!"));
            }

            // The destination is the statistics database from fconexaestat; the source is attached
            // to this same connection under the alias origem.
            string banco = this.fconexaestat();
            string bancoOrigem = vv;

            using (SQLiteConnection conexao = new SQLiteConnection(banco))
            {
                conexao.Open();

                using (SQLiteCommand comando = conexao.CreateCommand())
                {
                    SQLiteTransaction transacaoSQLite = null;
                    // Tracks whether ATTACH succeeded, so that the finally block detaches only a
                    // database that was really attached.
                    bool bancoOrigemAnexado = false;

                    try
                    {
                        comando.CommandText = @"ATTACH DATABASE @bancoOrigem AS origem;";
                        comando.Parameters.Clear();
                        comando.Parameters.AddWithValue("@bancoOrigem", bancoOrigem);
                        comando.ExecuteNonQuery();
                        bancoOrigemAnexado = true;

                        // Finds the source table by a case-insensitive name match. When both
                        // exist, "estats" ranks 1 and "stats" ranks 2, so LIMIT 1 picks estats.
                        comando.CommandText = @"
            SELECT name
            FROM origem.sqlite_master
            WHERE type = 'table'
              AND lower(name) IN ('estats', 'stats')
            ORDER BY CASE lower(name)
                WHEN 'estats' THEN 1
                WHEN 'stats' THEN 2
                ELSE 3
            END
            LIMIT 1;
        ";
                        comando.Parameters.Clear();

                        object objTabelaEncontrada = comando.ExecuteScalar();

                        if (objTabelaEncontrada == null || objTabelaEncontrada == DBNull.Value)
                        {
                            return Json(new RespostaStatusMensagem<bool, string>(
                                false,
                                "Tabela de estatística não encontrada no banco de origem."
                            ));
                        }

                        // The name comes from sqlite_master and matched one of two fixed names, so
                        // it can be placed in bracketed SQL below.
                        string nomeTabelaEstatistica = objTabelaEncontrada.ToString();

                        // A coluna "login-ip" pode faltar: no destino ela é criada quando ausente
                        // e, na origem, é substituída por NULL na importação.
                        bool destinoPossuiLoginIp = false;
                        // Scans the destination estats columns for login-ip, comparing without
                        // regard to case.
                        comando.CommandText = @"PRAGMA table_info(estats);";
                        comando.Parameters.Clear();
                        using (SQLiteDataReader leitorDestino = comando.ExecuteReader())
                        {
                            while (leitorDestino.Read())
                            {
                                if (string.Equals(leitorDestino["name"]?.ToString(), "login-ip", StringComparison.OrdinalIgnoreCase))
                                {
                                    destinoPossuiLoginIp = true;
                                    break;
                                }
                            }
                        }
                        if (!destinoPossuiLoginIp)
                        {
                            // The column is added before the transaction starts, so it stays even
                            // if the import is rolled back later.
                            comando.CommandText = @"ALTER TABLE estats ADD COLUMN [login-ip] TEXT;";
                            comando.Parameters.Clear();
                            comando.ExecuteNonQuery();
                        }

                        bool origemPossuiLoginIp = false;
                        // The same check is run on the chosen source table, to decide what the
                        // INSERT selects for login-ip.
                        comando.CommandText = "PRAGMA origem.table_info([" + nomeTabelaEstatistica + "]);";
                        comando.Parameters.Clear();
                        using (SQLiteDataReader leitorOrigem = comando.ExecuteReader())
                        {
                            while (leitorOrigem.Read())
                            {
                                if (string.Equals(leitorOrigem["name"]?.ToString(), "login-ip", StringComparison.OrdinalIgnoreCase))
                                {
                                    origemPossuiLoginIp = true;
                                    break;
                                }
                            }
                        }

                        // The delete and the insert share one transaction, so on failure the
                        // company's old rows are restored by the rollback rather than left
                        // deleted.
                        transacaoSQLite = conexao.BeginTransaction();
                        comando.Transaction = transacaoSQLite;

                        comando.CommandText = @"DELETE FROM estats WHERE empresa = @empresa;";
                        comando.Parameters.Clear();
                        comando.Parameters.AddWithValue("@empresa", IConexoes.nome);
                        comando.ExecuteNonQuery();

                        // When the source lacks login-ip, the literal NULL is selected in its
                        // place, so the INSERT keeps twelve columns on both sides.
                        string colunaLoginIpOrigem = origemPossuiLoginIp
                            ? "[login-ip]"
                            : "NULL";

                        comando.CommandText = $@"
            INSERT INTO estats
            (
                empresa,
                login,
                modulo,
                produto,
                dia,
                mes,
                ano,
                hora,
                minuto,
                qt,
                ip,
                [login-ip]
            )
            SELECT
                empresa,
                login,
                modulo,
                produto,
                dia,
                mes,
                ano,
                hora,
                minuto,
                qt,
                ip,
                {colunaLoginIpOrigem}
            FROM origem.[{nomeTabelaEstatistica}]
            WHERE empresa = @empresa;
        ";
                        comando.Parameters.Clear();
                        comando.Parameters.AddWithValue("@empresa", IConexoes.nome);

                        // ExecuteNonQuery returns the number of inserted rows; for example, 250
                        // matching source rows give "Linhas importadas: 250".
                        int linhasImportadas = comando.ExecuteNonQuery();

                        transacaoSQLite.Commit();
                        // Clearing the reference after commit keeps the catch block from calling
                        // Rollback on a finished transaction.
                        transacaoSQLite = null;

                        return Json(new RespostaStatusMensagem<bool, string>(
                            true,
                            $"Importação realizada! Linhas importadas: {linhasImportadas}"
                        ));
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Rollback errors are swallowed, so the message sent back is the one
                            // from the original failure.
                            transacaoSQLite?.Rollback();
                        }
                        catch
                        {
                        }

                        return Json(new RespostaStatusMensagem<bool, string>(
                            false,
                            "Erro ao importar estatística: " + ex.Message
                        ));
                    }
                    finally
                    {
                        // Runs after either return. Clearing the command's transaction first keeps
                        // the DETACH from being tied to the committed or rolled-back transaction.
                        if (bancoOrigemAnexado)
                        {
                            try
                            {
                                comando.Transaction = null;
                                comando.CommandText = @"DETACH DATABASE origem;";
                                comando.Parameters.Clear();
                                comando.ExecuteNonQuery();
                            }
                            catch
                            {
                                // Mantém a exceção original, caso exista, e evita mascarar o erro principal.
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so that a value can sit inside a SQL string literal, for example
        /// O'Neil becomes O''Neil; null becomes an empty string.
        /// </summary>
        private static string EscapaSql(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

    }



}
