/*
 * Backs the MyBI_AI screen in an ASP.NET Core MVC controller. It stores read-only query data
 * sources and assistant permissions in SQLite, runs monitoring agents over query results, and
 * exports those results or posts them to an ERP endpoint. A run flows from an action through
 * ValidarQuerySomenteLeitura, then ExecutarQuery, and then AvaliarAgentes. ExecutarQuery resolves
 * a registered connection for the company and runs the SQL. AvaliarAgentes turns the rows into
 * plain records, aggregated groups or purchase-suggestion products and tests each one against the
 * agent's rule. Tables are created or extended on demand before each use, and the source and
 * permission actions read company and login from the session rather than from the request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using TelleNo.Architecture.Web.Controllers;
using DevExpress.Xpo.DB;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using Npgsql;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class MyBI_AIController : BaseController
    {
        /// <summary>
        /// Lexer states used by PrepararSqlParaValidacao: normal SQL, single-quoted text,
        /// double-quoted text, bracketed identifier, backtick identifier, line comment and block
        /// comment. Only their distinctness matters, because the scanner compares the current state
        /// against these values and never does arithmetic on them.
        /// </summary>
        private const int EstadoSqlNormal = 0;
        private const int EstadoSqlTextoSimples = 1;
        private const int EstadoSqlTextoDuplo = 2;
        private const int EstadoSqlColchetes = 3;
        private const int EstadoSqlMysql = 4;
        private const int EstadoSqlComentarioLinha = 5;
        private const int EstadoSqlComentarioBloco = 6;

        /// <summary>
        /// The factory comes from dependency injection. EnviarErp asks it for a client on each call
        /// instead of keeping an HttpClient in the controller.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;        public MyBI_AIController(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Renders the main screen. It fills ViewBag with the tab icon, the session company and
        /// login, the company's registered connections, the AI provider that has a key, and the
        /// users that agents can notify. A non-blank ctx is also stored in HttpContext.Items so
        /// code running later in the same request can read it.
        /// </summary>
        [HttpGet("MyBI_AI")]
        public IActionResult MyBI_AI(string ctx = "")
        {
            if (!string.IsNullOrWhiteSpace(ctx))
            {
                HttpContext.Items["ctx"] = ctx;
            }

            var empresa = Session("lempresa");
            var login = Session("login");

            // The tab icon is read from config_imagens.ini first. An empty result falls back to
            // config.ini, which uses a different default path.
            ViewBag.vicon = cread(mpathr() + "//config_imagens.ini", "icon_abas", "./SystemImages/favicon.ico");
            if (ViewBag.vicon == "") ViewBag.vicon = cread(mpathr() + "/config.ini", "icon_abas", "SystemImages/favicon.ico");

            ViewBag.empresa = empresa;
            ViewBag.login = login;
            ViewBag.modulo = "MYBI_AI";
            ViewBag.varquivo = "MYBI_AI";
            ViewBag.ctx = ctx;

            ViewBag.conexoes = CarregarConexoesEmpresa(empresa);

            // The provider checks run in sequence and each non-blank key overwrites the earlier
            // choice, so the effective priority is chatgpt, then anthropic, then deepseek, then
            // gemini. The ChatGPT key lookup is the only one that takes neither company nor login.
            var provedorIa = "";

            if (!string.IsNullOrWhiteSpace(fgeminikey(empresa, login)))
            {
                provedorIa = "gemini";
            }

            if (!string.IsNullOrWhiteSpace(fdeepkey(empresa, login)))
            {
                provedorIa = "deepseek";
            }
            if (!string.IsNullOrWhiteSpace(fantkey(empresa, login)))
            {
                provedorIa = "anthropic";
            }

            if (!string.IsNullOrWhiteSpace(fchatgpt()))
            {
                provedorIa = "chatgpt";
            }

            ViewBag.provedorIa = provedorIa;
            // Tells the view whether any AI key was found; an empty provider string means none.
            ViewBag.iaConfigurada =
                !string.IsNullOrWhiteSpace(provedorIa);

            // Builds the recipient list for agent notifications from the administrator user table.
            // Each item's Value is the user name, and its Text adds the channels through which the
            // user can be reached.
            var usuariosAgentes = new List<SelectListItem>();

            var dtUsuariosCadastro =
                ObtenhaClientesDatatableUsuariosAdministradores(empresa);

            if (dtUsuariosCadastro != null)
            {
                foreach (DataRow rwUsuario in dtUsuariosCadastro.Rows)
                {
                    // Column names vary between user tables, so each value is read by trying
                    // several spellings in order through LerColunaUsuario.
                    var nomeUsuario =
                        LerColunaUsuario(
                            rwUsuario,
                            "Nome",
                            "nome",
                            "Usuario",
                            "usuario");

                    var emailUsuario =
                        LerColunaUsuario(
                            rwUsuario,
                            "Email",
                            "email");

                    var whatsUsuario =
                        LerColunaUsuario(
                            rwUsuario,
                            "whatsAPP",
                            "Whatsapp",
                            "WhatsApp",
                            "whatsapp");

                    // A user is listed only if it has a name and at least one contact channel,
                    // either WhatsApp or e-mail.
                    if (string.IsNullOrWhiteSpace(nomeUsuario))
                        continue;

                    if (string.IsNullOrWhiteSpace(whatsUsuario)
                        && string.IsNullOrWhiteSpace(emailUsuario))
                    {
                        continue;
                    }

                    // Names must be unique ignoring case. The first row with a given name wins,
                    // and later duplicates are dropped even when they carry different contacts.
                    if (usuariosAgentes.Any(x =>
                        string.Equals(
                            x.Value,
                            nomeUsuario,
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Builds the channel suffix. WhatsApp alone gives 'WhatsApp', e-mail alone
                    // gives 'E-mail', and both give 'WhatsApp + E-mail', so an item reads e.g. 'X
                    // (WhatsApp + E-mail)'.
                    var meios = "";

                    if (!string.IsNullOrWhiteSpace(whatsUsuario))
                        meios = "WhatsApp";

                    if (!string.IsNullOrWhiteSpace(emailUsuario))
                        meios += string.IsNullOrWhiteSpace(meios)
                            ? "E-mail"
                            : " + E-mail";

                    usuariosAgentes.Add(new SelectListItem
                    {
                        Value = nomeUsuario,
                        Text = string.IsNullOrWhiteSpace(meios)
                            ? nomeUsuario
                            : nomeUsuario + " (" + meios + ")"
                    });
                }
            }

            // Sorting happens after deduplication, by display text in the current culture and
            // ignoring case, so the order does not depend on the source table.
            usuariosAgentes = usuariosAgentes
                .OrderBy(x => x.Text, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            ViewBag.usuariosAgentes = usuariosAgentes;

            return View();
        }

        /// <summary>
        /// Returns the first non-blank, trimmed value among the candidate column names, tried in
        /// the order given. Column lookup ignores case, so 'Nome' and 'nome' reach the same column.
        /// A missing column or a blank value moves on to the next name, and the result is an empty
        /// string when no name qualifies.
        /// </summary>
        private static string LerColunaUsuario(
            DataRow row,
            params string[] nomes)
        {
            foreach (var nome in nomes)
            {
                var coluna = row.Table.Columns
                    .Cast<DataColumn>()
                    .FirstOrDefault(c =>
                        string.Equals(
                            c.ColumnName,
                            nome,
                            StringComparison.OrdinalIgnoreCase));

                if (coluna == null)
                    continue;

                // Convert.ToString turns DBNull into an empty string, so null cells are treated
                // like blank ones.
                var valor =
                    Convert.ToString(row[coluna]) ?? "";

                if (!string.IsNullOrWhiteSpace(valor))
                    return valor.Trim();
            }

            return "";
        }

        /// <summary>
        /// Runs an ad-hoc query for preview. It requires a connection name and query text and
        /// enforces the read-only rules before touching any database. It returns column names with
        /// their .NET type names and at most 20 rows. Any exception, including connection or SQL
        /// errors raised by ExecutarQuery, comes back as a translated error in the JSON body rather
        /// than as an HTTP failure.
        /// </summary>
        [HttpPost("MyBI_AI/TestarQuery")]
        public IActionResult TestarQuery([FromBody] TestarQueryRequest req)
        {
            try
            {
                var empresa = Session("lempresa");

                if (string.IsNullOrWhiteSpace(req.Conexao))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = traduz("Selecione uma conexão.")
                    });
                }

                if (string.IsNullOrWhiteSpace(req.Query))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = traduz("Informe a query.")
                    });
                }

                // Validation returns an empty string for an acceptable query and a Portuguese
                // message otherwise. The message goes through traduz before it reaches the user.
                var erroQuery =
                    ValidarQuerySomenteLeitura(req.Query);

                if (!string.IsNullOrEmpty(erroQuery))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = traduz(erroQuery)
                    });
                }
                
                // No company is forced here, so ExecutarQuery looks up the connection for the
                // session company.
                var dt = ExecutarQuery(req.Conexao, req.Query);
                
                if (dt == null)
                {
                    return Json(new
                    {
                        sucesso = false,
                        linhas = 0
                    });
                }

                var colunas =
                    dt.Columns
                        .Cast<DataColumn>()
                        .Select(c => new
                        {
                            nome = c.ColumnName,
                            tipo = c.DataType.Name
                        })
                        .ToList();

                // The preview is capped at 20 rows. totalLinhasAmostra reports how many rows were
                // returned, not the query's full row count.
                var linhas =
                    DataTableParaLista(dt, 20);

                return Json(new
                {
                    sucesso = true,
                    colunas,
                    linhas,
                    totalLinhasAmostra = linhas.Count
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = traduz(
                        "Erro ao executar a query: " + ex.Message)
                });
            }
        }

        /// <summary>
        /// Lists the company's saved data sources that the current login may see. Logins 'adm' and
        /// 'master', in any case, see all of them; other logins see sources they created or whose
        /// UsuariosAutorizados list names them. Success returns a bare JSON array, while an error
        /// returns an object with sucesso=false, so callers must check the shape of the reply.
        /// </summary>
        [HttpGet("MyBI_AI/FontesDados")]
        public IActionResult ListarFontesDados()
        {
            try
            {
                var empresa = Session("lempresa");
                var login = Session("login") ?? "";
                var administrador =
                    login.Equals(
                        "adm",
                        StringComparison.OrdinalIgnoreCase)
                    || login.Equals(
                        "master",
                        StringComparison.OrdinalIgnoreCase);

                // Creates or upgrades the table first, so the SELECT below can rely on every
                // column it names.
                GarantirTabelaFontesDados();
                var lista = new List<FonteDadosAgenteDto>();
                using (var con = new System.Data.SQLite.SQLiteConnection(fconexaoalertas()))
                {
                    con.Open();

                    using (var cmd = con.CreateCommand())
                    {
                        // The authorized-users test wraps the stored comma list and the login in
                        // commas. For example, 'a,bc' becomes ',a,bc,', which matches ',bc,' but
                        // not ',b,'. Entries are compared as written, so the list is expected
                        // without spaces around the commas. The coalesce calls map missing flags
                        // to 0 and a missing dictionary to an empty JSON array.
                        cmd.CommandText = @"
                SELECT Id, Nome, Descricao, Conexao, Query, CamposJson,
                       Ativo, CriadoPor, CriadoEm, AtualizadoEm, UsuariosAutorizados,
                       SegmentosAutorizados, coalesce(BloquearPerguntaLivre,0),
                       coalesce(BloquearCriarAgente,0), coalesce(DicionarioJson,'[]')
                  FROM FontesDadosAgentes
                 WHERE Empresa=@empresa
                   AND (@administrador=1
                        OR lower(trim(coalesce(CriadoPor,'')))=lower(trim(@login))
                        OR instr(',' || lower(coalesce(UsuariosAutorizados,'')) || ',',
                                 ',' || lower(@login) || ',') > 0)
                 ORDER BY Nome;";

                        // Company and login are bound as parameters. administrador is bound as 1
                        // or 0 so the SQL can test @administrador=1.
                        cmd.Parameters.AddWithValue(
                            "@empresa",
                            empresa ?? "");
                        cmd.Parameters.AddWithValue(
                            "@login",
                            login);
                        cmd.Parameters.AddWithValue(
                            "@administrador",
                            administrador ? 1 : 0);

                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Ativo is stored as the text 'true' or 'false', and a NULL or any
                                // text other than 'false' reads as active. The two block flags are
                                // true only when the stored value is 1. PodeEditar is true for
                                // administrators or when CriadoPor equals the login, ignoring
                                // case.
                                lista.Add(new FonteDadosAgenteDto
                                {
                                    Id = dr.GetInt64(0),
                                    Nome = dr.IsDBNull(1)
                                        ? ""
                                        : dr.GetString(1),
                                    Descricao = dr.IsDBNull(2)
                                        ? ""
                                        : dr.GetString(2),
                                    Conexao = dr.IsDBNull(3)
                                        ? ""
                                        : dr.GetString(3),
                                    Query = dr.IsDBNull(4)
                                        ? ""
                                        : dr.GetString(4),
                                    CamposJson = dr.IsDBNull(5)
                                        ? "[]"
                                        : dr.GetString(5),
                                    Ativo = dr.IsDBNull(6)
                                        || dr.GetString(6) != "false",
                                    CriadoPor = dr.IsDBNull(7)
                                        ? ""
                                        : dr.GetString(7),
                                    CriadoEm = dr.IsDBNull(8)
                                        ? ""
                                        : dr.GetString(8),
                                    AtualizadoEm = dr.IsDBNull(9)
                                        ? ""
                                        : dr.GetString(9),
                                    UsuariosAutorizados = dr.IsDBNull(10)
                                        ? ""
                                        : dr.GetString(10),
                                    SegmentosAutorizados = dr.IsDBNull(11)
                                        ? ""
                                        : dr.GetString(11),
                                    BloquearPerguntaLivre = !dr.IsDBNull(12)
                                        && Convert.ToInt32(dr.GetValue(12)) == 1,
                                    BloquearCriarAgente = !dr.IsDBNull(13)
                                        && Convert.ToInt32(dr.GetValue(13)) == 1,
                                    DicionarioJson = dr.IsDBNull(14)
                                        ? "[]"
                                        : dr.GetString(14),
                                    PodeEditar = administrador
                                        || string.Equals(
                                            dr.IsDBNull(7)
                                                ? ""
                                                : dr.GetString(7),
                                            login,
                                            StringComparison.OrdinalIgnoreCase)
                                });
                            }

                            // The list is returned from inside the using blocks, so the reader,
                            // command and connection are disposed as the method exits.
                            return Json(lista);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = ex.Message
                });
            }
        }

        /// <summary>
        /// Inserts a new data source when Id is not above 0 and updates the existing one otherwise.
        /// Name, connection and a read-only query are required before any database is touched. An
        /// update only changes a row of the same company that the login created, unless the login
        /// is an administrator. The reply carries the source id, which for inserts is read back
        /// from SQLite.
        /// </summary>
        [HttpPost("MyBI_AI/SalvarFonteDados")]
        public IActionResult SalvarFonteDados(
            [FromBody] FonteDadosAgenteRequest req)
        {
            try
            {
                var empresa = Session("lempresa");
                var login = Session("login") ?? "";
                var administrador =
                    login.Equals(
                        "adm",
                        StringComparison.OrdinalIgnoreCase)
                    || login.Equals(
                        "master",
                        StringComparison.OrdinalIgnoreCase);

                if (string.IsNullOrWhiteSpace(req.Nome))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = "Informe o nome da fonte."
                    });
                }

                if (string.IsNullOrWhiteSpace(req.Conexao))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = "Selecione uma conexão."
                    });
                }

                // A null query is validated as an empty string, which yields the 'Informe a
                // consulta' message rather than an exception.
                var erroQuery =
                    ValidarQuerySomenteLeitura(req.Query ?? "");

                if (!string.IsNullOrWhiteSpace(erroQuery))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = erroQuery
                    });
                }

                GarantirTabelaFontesDados();

                using (var con = new System.Data.SQLite.SQLiteConnection(fconexaoalertas()))
                {
                    con.Open();

                    using (var cmd = con.CreateCommand())
                    {
                        // Ownership is enforced in the WHERE clause. An update by someone who is
                        // neither the creator nor an administrator therefore changes no rows.
                        if (req.Id > 0)
                        {
                            cmd.CommandText = @"
                    UPDATE FontesDadosAgentes SET
                        Nome=@nome, Descricao=@descricao, Conexao=@conexao,
                        Query=@query, CamposJson=@campos, Ativo=@ativo,
                        UsuariosAutorizados=@autorizados,
                        SegmentosAutorizados=@segmentos,
                        BloquearPerguntaLivre=@bloquearPerguntaLivre,
                        BloquearCriarAgente=@bloquearCriarAgente,
                        DicionarioJson=@dicionario,
                        AtualizadoEm=@agora
                    WHERE Id=@id AND Empresa=@empresa
                      AND (@administrador=1 OR
                           lower(trim(coalesce(CriadoPor,'')))=lower(trim(@login)));";
                            cmd.Parameters.AddWithValue("@id", req.Id);
                        }
                        else
                        {
                            // New sources are tagged with project MYBI_AI and stamped with the
                            // login as creator. CriadoEm and AtualizadoEm receive the same
                            // timestamp.
                            cmd.CommandText = @"
                    INSERT INTO FontesDadosAgentes
                        (Empresa, Projeto, Nome, Descricao, Conexao, Query, CamposJson,
                         Ativo, CriadoPor, CriadoEm, AtualizadoEm, UsuariosAutorizados,
                         SegmentosAutorizados, BloquearPerguntaLivre, BloquearCriarAgente,
                         DicionarioJson)
                    VALUES
                        (@empresa, @projeto, @nome, @descricao, @conexao, @query, @campos,
                         @ativo, @login, @agora, @agora, @autorizados, @segmentos,
                          @bloquearPerguntaLivre, @bloquearCriarAgente, @dicionario);";
                            cmd.Parameters.AddWithValue(
                                "@projeto",
                                "MYBI_AI");
                        }

                        // Parameters shared by both statements are bound after the branch. Each
                        // statement uses only the parameter names it contains.
                        cmd.Parameters.AddWithValue(
                            "@login",
                            login);
                        cmd.Parameters.AddWithValue(
                            "@administrador",
                            administrador ? 1 : 0);
                        cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                        cmd.Parameters.AddWithValue("@nome", req.Nome.Trim());
                        cmd.Parameters.AddWithValue("@descricao", req.Descricao ?? "");
                        cmd.Parameters.AddWithValue("@conexao", req.Conexao.Trim());
                        cmd.Parameters.AddWithValue("@query", req.Query ?? "");
                        cmd.Parameters.AddWithValue("@campos", req.CamposJson ?? "[]");
                        // Ativo is written as text to match the reading rule in ListarFontesDados,
                        // where anything other than 'false' counts as active.
                        cmd.Parameters.AddWithValue("@ativo", req.Ativo ? "true" : "false");
                        cmd.Parameters.AddWithValue("@autorizados", req.UsuariosAutorizados ?? "");
                        cmd.Parameters.AddWithValue("@segmentos", req.SegmentosAutorizados ?? "");
                        cmd.Parameters.AddWithValue(
                            "@bloquearPerguntaLivre",
                            req.BloquearPerguntaLivre ? 1 : 0);
                        cmd.Parameters.AddWithValue(
                            "@bloquearCriarAgente",
                            req.BloquearCriarAgente ? 1 : 0);
                        // A blank dictionary is stored as '[]', so readers always get a JSON
                        // array.
                        cmd.Parameters.AddWithValue(
                            "@dicionario",
                            string.IsNullOrWhiteSpace(req.DicionarioJson)
                                ? "[]"
                                : req.DicionarioJson);
                        // Timestamps are local server time in the sortable text form 'yyyy-MM-dd
                        // HH:mm:ss'.
                        cmd.Parameters.AddWithValue(
                            "@agora",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        cmd.ExecuteNonQuery();

                        long id = req.Id;

                        // SQLite keeps last_insert_rowid per connection. It must therefore run on
                        // this same open connection, right after the INSERT, to return the new
                        // row's id.
                        if (id == 0)
                        {
                            using (var cmdId = con.CreateCommand())
                            {
                                cmdId.CommandText =
                                    "SELECT last_insert_rowid();";

                                id = Convert.ToInt64(
                                    cmdId.ExecuteScalar());
                            }
                        }

                        return Json(new
                        {
                            sucesso = true,
                            id
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = ex.Message
                });
            }
        }

        /// <summary>
        /// Previews a data source as configured in the editor. It runs the query for the session
        /// company and labels each result column with a friendly name and a display format. Values
        /// from the source's own DicionarioJson are preferred, with the shared BI dictionary as
        /// fallback. Up to 10 rows are returned.
        /// </summary>
        [HttpPost("MyBI_AI/TestarFonteDados")]
        public IActionResult TestarFonteDados(
            [FromBody] FonteDadosAgenteRequest req)
        {
            try
            {
                if (req == null)
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = "Os dados da fonte não foram recebidos."
                    });
                }

                var erroQuery =
                    ValidarQuerySomenteLeitura(req.Query ?? "");

                if (!string.IsNullOrWhiteSpace(erroQuery))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = erroQuery
                    });
                }
                
                // A missing company is raised as an exception, so the catch below reports it as an
                // ordinary error reply.
                var empresaTeste =
                    Session("lempresa") ?? "";

                if (string.IsNullOrWhiteSpace(empresaTeste))
                {
                    throw new Exception(
                        "Não foi possível identificar a empresa " +
                        "desta sessão. Reabra a tela pelo menu " +
                        "do sistema.");
                }

                // The company is passed explicitly, so the connection lookup in ExecutarQuery uses
                // it instead of reading the session again.
                var dt = ExecutarQuery(
                    req.Conexao ?? "",
                    req.Query ?? "",
                    empresaTeste);

                // Four lookups are built, all keyed by column name ignoring case. Friendly names
                // and formats come from the source's saved dictionary. Friendly names for this
                // company and formats from all companies come from the BI dictionary.
                var amigaveisSalvos =
                    ParseDicionarioFonte(req.DicionarioJson);

                var amigaveisBi =
                    CarregarAmigaveisDicionarioBI(empresaTeste);

                var formatacoesSalvas =
                    ParseFormatacoesDicionarioFonte(
                        req.DicionarioJson);

                var formatacoesBi =
                    CarregarFormatacoesDicionarioBI();

                var colunas =
                    dt.Columns
                        .Cast<DataColumn>()
                        .Select(c =>
                        {
                            var campoColuna = c.ColumnName;

                            // Precedence is a non-blank saved friendly name, then the BI
                            // dictionary entry, then empty. For column 'vl' with a blank saved
                            // name and BI label 'Valor', the result is 'Valor'.
                            var amigavel =
                                amigaveisSalvos.TryGetValue(
                                    campoColuna,
                                    out var valorSalvo)
                                && !string.IsNullOrWhiteSpace(
                                    valorSalvo)
                                    ? valorSalvo
                                    : amigaveisBi.TryGetValue(
                                        campoColuna,
                                        out var valorBi)
                                        ? valorBi
                                        : "";

                            // Formats follow the same precedence as friendly names: the saved
                            // value when non-blank, then the BI dictionary, then empty.
                            var formatacao =
                                formatacoesSalvas.TryGetValue(
                                    campoColuna,
                                    out var formatacaoSalva)
                                && !string.IsNullOrWhiteSpace(
                                    formatacaoSalva)
                                    ? formatacaoSalva
                                    : formatacoesBi.TryGetValue(
                                        campoColuna,
                                        out var formatacaoBi)
                                        ? formatacaoBi
                                        : "";

                            return new
                            {
                                campo = campoColuna,
                                tipo = c.DataType.Name,
                                amigavel,
                                formatacao
                            };
                        })
                        .ToList();

                // totalLinhasAmostra is the smaller of the row count and 10, which matches the
                // rows serialized in linhas.
                return Json(new
                {
                    sucesso = true,
                    colunas,
                    linhas = DataTableParaLista(dt, 10),
                    totalLinhasAmostra =
                        Math.Min(dt.Rows.Count, 10)
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = ex.Message
                });
            }
        }

        /// <summary>
        /// Deletes a data source unless some alert of the company references it. The check scans
        /// every alert's CampoWhats JSON for a fonteDadosId equal to the requested id. Only the
        /// login that created the source can delete it, and sucesso is true only when a row was
        /// actually removed.
        /// </summary>
        [HttpPost("MyBI_AI/ExcluirFonteDados")]
        public IActionResult ExcluirFonteDados(
            [FromBody] FonteDadosIdRequest req)
        {
            try
            {
                var empresa = Session("lempresa");

                GarantirTabelaFontesDados();

                using (var con = new System.Data.SQLite.SQLiteConnection(fconexaoalertas()))
                {
                    con.Open();

                    using (var cmdVinculo = con.CreateCommand())
                    {
                        // Only alerts with a non-empty CampoWhats are scanned, because that column
                        // holds the agent configuration JSON.
                        cmdVinculo.CommandText = @"SELECT CampoWhats FROM Alertas WHERE Empresa=@empresa AND CampoWhats IS NOT NULL AND CampoWhats<>''";

                        cmdVinculo.Parameters.AddWithValue(
                            "@empresa",
                            empresa ?? "");

                        using (var drVinculo = cmdVinculo.ExecuteReader())
                        {
                            while (drVinculo.Read())
                            {
                                // A row whose JSON cannot be parsed is skipped and never blocks
                                // the deletion.
                                try
                                {
                                    // Ids are compared as text. A stored number 12 and a stored
                                    // string "12" both match request id 12, because
                                    // JsonElement.ToString returns a string's value without
                                    // quotes.
                                    if (RaizJson(drVinculo.GetString(0)).TryGetProperty(
                                        "fonteDadosId",
                                        out var idEncontrado)
                                        && idEncontrado.ToString()
                                            == req.Id.ToString())
                                    {
                                        return Json(new
                                        {
                                            sucesso = false,
                                            erro =
                                                "Esta fonte está sendo utilizada por um ou mais agentes."
                                        });
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    using (var cmd = con.CreateCommand())
                    {
                        // There is no administrator bypass here. The row must belong to the
                        // company and must have been created by this login.
                        cmd.CommandText = @"DELETE FROM FontesDadosAgentes
                WHERE Id=@id AND Empresa=@empresa
                  AND lower(trim(coalesce(CriadoPor,'')))=lower(trim(@login))";

                        cmd.Parameters.AddWithValue("@id", req.Id);
                        cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                        cmd.Parameters.AddWithValue(
                            "@login",
                            Session("login") ?? "");

                        // ExecuteNonQuery returns the number of deleted rows. A result of 0 means
                        // the id did not exist or belonged to another company or another creator.
                        int registrosExcluidos = cmd.ExecuteNonQuery();

                        return Json(new
                        {
                            sucesso = registrosExcluidos > 0
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = ex.Message
                });
            }
        }

        /// <summary>
        /// Creates the FontesDadosAgentes table and its (Empresa, Nome) index if they are missing,
        /// then adds columns that older tables may lack. It opens its own connection and runs
        /// before each read or write of the table, so it must stay idempotent.
        /// </summary>
        private void GarantirTabelaFontesDados()
        {
            using (var con = new System.Data.SQLite.SQLiteConnection(fconexaoalertas()))
            {
                con.Open();

                using (var cmd = con.CreateCommand())
                {
                    // Both statements run in one command. IF NOT EXISTS makes repeated calls do
                    // nothing.
                    cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS FontesDadosAgentes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Empresa TEXT NOT NULL,
                Projeto TEXT,
                Nome TEXT NOT NULL,
                Descricao TEXT,
                Conexao TEXT NOT NULL,
                Query TEXT NOT NULL,
                CamposJson TEXT,
                Ativo TEXT,
                CriadoPor TEXT,
                CriadoEm TEXT,
                AtualizadoEm TEXT
                ,UsuariosAutorizados TEXT
                ,SegmentosAutorizados TEXT
                ,BloquearPerguntaLivre INTEGER DEFAULT 0
                ,BloquearCriarAgente INTEGER DEFAULT 0
                ,DicionarioJson TEXT
            );
            CREATE INDEX IF NOT EXISTS IX_FontesDadosAgentes_Empresa
                ON FontesDadosAgentes(Empresa, Nome);";

                    cmd.ExecuteNonQuery();

                    // SQLite has no ADD COLUMN IF NOT EXISTS, so each ALTER is attempted and the
                    // duplicate-column error is swallowed. On a table just created by the
                    // statement above, every ALTER fails this way, which is expected.
                    try
                    {
                        using var cmdProjeto =
                            con.CreateCommand();

                        cmdProjeto.CommandText =
                            "ALTER TABLE FontesDadosAgentes " +
                            "ADD COLUMN Projeto TEXT;";

                        cmdProjeto.ExecuteNonQuery();
                    }
                    catch
                    {
                        // coluna já existe
                    }

                    
                    // Each column gets its own try block, so one existing column does not prevent
                    // adding the next one.
                    try
                    {
                        using var cmdAlterarBloqueioCriarAgente = con.CreateCommand();

                        cmdAlterarBloqueioCriarAgente.CommandText =
                            "ALTER TABLE FontesDadosAgentes ADD COLUMN BloquearCriarAgente INTEGER DEFAULT 0;";

                        cmdAlterarBloqueioCriarAgente.ExecuteNonQuery();
                    }
                    catch
                    {
                        // Coluna já existe.
                    }

                    // ADD COLUMN with DEFAULT 0 gives existing rows 0, which ListarFontesDados
                    // reads as not blocked.
                    try
                    {
                        using var cmdAlterarBloqueio = con.CreateCommand();

                        cmdAlterarBloqueio.CommandText =
                            "ALTER TABLE FontesDadosAgentes ADD COLUMN BloquearPerguntaLivre INTEGER DEFAULT 0;";

                        cmdAlterarBloqueio.ExecuteNonQuery();
                    }
                    catch
                    {
                        // Coluna já existe.
                    }

                    // Text columns added this way start as NULL in existing rows, and the readers
                    // map NULL to an empty string.
                    try
                    {
                        using var cmdAlterarSegmentos = con.CreateCommand();

                        cmdAlterarSegmentos.CommandText =
                            "ALTER TABLE FontesDadosAgentes ADD COLUMN SegmentosAutorizados TEXT;";

                        cmdAlterarSegmentos.ExecuteNonQuery();
                    }
                    catch
                    {
                        // Coluna já existe.
                    }

                    try
                    {
                        using var cmdAlterarUsuarios = con.CreateCommand();

                        cmdAlterarUsuarios.CommandText =
                            "ALTER TABLE FontesDadosAgentes ADD COLUMN UsuariosAutorizados TEXT;";

                        cmdAlterarUsuarios.ExecuteNonQuery();
                    }
                    catch
                    {
                        // Coluna já existe.
                    }

                    // Existing rows get NULL here; ListarFontesDados coalesces it to '[]'.
                    try
                    {
                        using var cmdAlterarDicionario = con.CreateCommand();

                        cmdAlterarDicionario.CommandText =
                            "ALTER TABLE FontesDadosAgentes ADD COLUMN DicionarioJson TEXT;";

                        cmdAlterarDicionario.ExecuteNonQuery();
                    }
                    catch
                    {
                        // Coluna já existe.
                    }
                }
            }
        }

        /// <summary>
        /// Reads a source's DicionarioJson into a map from column name to friendly name. The JSON
        /// must be an array of objects. Each object names its column in 'campo', or in 'nome' when
        /// 'campo' is missing or blank, and gives its label in 'amigavel'. Keys and values are
        /// trimmed, keys ignore case, and a later entry for the same column overwrites an earlier
        /// one.
        /// </summary>
        private static Dictionary<string, string>
            ParseDicionarioFonte(string json)
        {
            var resultado = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

            // Blank input yields an empty map without any attempt to parse.
            if (string.IsNullOrWhiteSpace(json))
                return resultado;

            // Any parse error, a non-array root or a non-string property value ends the loop.
            // Entries read before the error are kept, and the method still returns normally.
            try
            {
                using var documento =
                    JsonDocument.Parse(json);

                foreach (var item
                    in documento.RootElement.EnumerateArray())
                {
                    if (item.ValueKind !=
                        JsonValueKind.Object)
                    {
                        continue;
                    }

                    string campo = null;
                    string amigavel = null;

                    if (item.TryGetProperty(
                        "campo",
                        out var campoElemento))
                    {
                        campo =
                            campoElemento.GetString();
                    }

                    if (string.IsNullOrWhiteSpace(campo)
                        && item.TryGetProperty(
                            "nome",
                            out var nomeElemento))
                    {
                        campo =
                            nomeElemento.GetString();
                    }

                    if (item.TryGetProperty(
                        "amigavel",
                        out var amigavelElemento))
                    {
                        amigavel =
                            amigavelElemento.GetString();
                    }

                    // Entries missing either the column or the label are skipped. For example,
                    // {"campo":"vl"} adds nothing, while {"nome":"vl","amigavel":"Valor"} maps vl
                    // to Valor.
                    if (!string.IsNullOrWhiteSpace(campo)
                        && !string.IsNullOrWhiteSpace(
                            amigavel))
                    {
                        resultado[
                            campo.Trim()] =
                                amigavel.Trim();
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Uses the same array format as ParseDicionarioFonte but reads the 'formatacao' property.
        /// Here 'nome' is used only when the 'campo' property is absent, so a present but blank
        /// 'campo' causes the entry to be skipped.
        /// </summary>
        private static Dictionary<string, string>
            ParseFormatacoesDicionarioFonte(
                string json)
        {
            var resultado = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(json))
                return resultado;

            // As in ParseDicionarioFonte, errors end parsing silently and keep the entries already
            // read.
            try
            {
                using var documento =
                    JsonDocument.Parse(json);

                foreach (var item
                    in documento.RootElement.EnumerateArray())
                {
                    if (item.ValueKind !=
                        JsonValueKind.Object)
                    {
                        continue;
                    }

                    string campo =
                        item.TryGetProperty(
                            "campo",
                            out var campoElemento)
                            ? campoElemento.GetString()
                                ?? ""
                            : item.TryGetProperty(
                                "nome",
                                out var nomeElemento)
                                ? nomeElemento.GetString()
                                    ?? ""
                                : "";

                    string formatacao =
                        item.TryGetProperty(
                            "formatacao",
                            out var formatacaoElemento)
                            ? formatacaoElemento
                                .GetString() ?? ""
                            : "";

                    if (!string.IsNullOrWhiteSpace(campo)
                        && !string.IsNullOrWhiteSpace(
                            formatacao))
                    {
                        resultado[
                            campo.Trim()] =
                                formatacao.Trim();
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Picks one display format per column name from the whole BI dictionary, without filtering
        /// by company. The query counts each (column, format) pair and sorts by column and then by
        /// count descending, so the first row seen for a column carries its most frequent format;
        /// ties go to the alphabetically first format. For example, if 'valor' has format A three
        /// times and B once, A wins.
        /// </summary>
        private Dictionary<string, string>
            CarregarFormatacoesDicionarioBI()
        {
            var resultado = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

            // A missing dictionary database or table leaves the map empty instead of failing the
            // preview.
            try
            {
                using var con =
                    new System.Data.SQLite.SQLiteConnection(
                        fconexaodic());

                con.Open();

                using var cmd = con.CreateCommand();

                cmd.CommandText = @"
                SELECT campo, formatacao, COUNT(*) AS quantidade
                  FROM dicionario
                 WHERE campo IS NOT NULL AND trim(campo)<>''
                   AND formatacao IS NOT NULL AND trim(formatacao)<>''
                 GROUP BY lower(trim(campo)), formatacao
                 ORDER BY lower(trim(campo)), quantidade DESC, formatacao;";

                using var dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    var campo = dr.IsDBNull(0)
                        ? "" : dr.GetString(0).Trim();
                    var formatacao = dr.IsDBNull(1)
                        ? "" : dr.GetString(1).Trim();
                    // Only the first format seen for a column is kept. Later rows for the same
                    // column have equal or lower counts and are ignored.
                    if (!string.IsNullOrWhiteSpace(campo)
                        && !string.IsNullOrWhiteSpace(formatacao)
                        && !resultado.ContainsKey(campo))
                    {
                        resultado[campo] = formatacao;
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Loads friendly names for one company from the BI dictionary. When a column has several
        /// non-blank labels, MIN picks the alphabetically smallest. Rows are grouped by the exact
        /// column text, but the result map ignores case, so for two spellings that differ only in
        /// case the last one read wins.
        /// </summary>
        private Dictionary<string, string>
            CarregarAmigaveisDicionarioBI(string empresa)
        {
            var resultado = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

            // Errors are swallowed and the method returns whatever was read, so preview labels
            // degrade to empty rather than failing.
            try
            {
                using var con =
                    new System.Data.SQLite.SQLiteConnection(
                        fconexaodic());

                con.Open();

                using var cmd = con.CreateCommand();

                cmd.CommandText = @"
                SELECT campo, MIN(amigavel)
                  FROM dicionario
                 WHERE empresa=@empresa
                   AND amigavel IS NOT NULL
                   AND trim(amigavel)<>''
                 GROUP BY campo;";

                cmd.Parameters.AddWithValue(
                    "@empresa",
                    empresa ?? "");

                using var dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    var campo = dr.IsDBNull(0)
                        ? ""
                        : dr.GetString(0);

                    var amigavel = dr.IsDBNull(1)
                        ? ""
                        : dr.GetString(1);

                    if (!string.IsNullOrWhiteSpace(campo)
                        && !string.IsNullOrWhiteSpace(amigavel))
                    {
                        resultado[campo.Trim()] =
                            amigavel.Trim();
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }
        
        /// <summary>
        /// Gathers everything the permissions screen needs in one reply: profiles, user-profile
        /// pairs, permission rows, data sources with their authorized users, query agents stored in
        /// Alertas, and registered users reachable by WhatsApp. Both permission tables and the
        /// source table are created first, so the reads below cannot fail on a missing table.
        /// </summary>
        [HttpGet("MyBI_AI/CentralPermissoes")]
        public IActionResult CentralPermissoes()
        {
            try
            {
                var empresa = Session("lempresa") ?? "";

                GarantirTabelasPermissoesAssistente();
                GarantirTabelaFontesDados();

                var usuarios =
                    new List<object>();
                var perfis =
                    new List<object>();
                var acessos =
                    new List<object>();
                var grupos =
                    new List<object>();
                var agentes =
                    new List<object>();
                var alertas =
                    new List<object>();

                using (var con =
                    new System.Data.SQLite.SQLiteConnection(
                        fconexaoalertas()))
                {
                    con.Open();

                    // Profiles come from a different database (fconexaop) through
                    // ExecutaSQLDataTable, with apostrophes doubled so the company can be embedded
                    // in the literal. GROUP BY makes each profile appear once.
                    var dtPerfis = ExecutaSQLDataTable(
                        "SELECT perfil FROM perfil WHERE empresa='" +
                        empresa.Replace("'", "''") +
                        "' AND perfil IS NOT NULL AND trim(perfil)<>'' " +
                        "GROUP BY perfil ORDER BY perfil",
                        fconexaop(), "sqlite");

                    if (dtPerfis != null)
                    {
                        foreach (DataRow row in dtPerfis.Rows)
                        {
                            var perfilBanco =
                                Convert.ToString(row["perfil"])?.Trim() ?? "";

                            if (!string.IsNullOrWhiteSpace(perfilBanco))
                            {
                                perfis.Add(new
                                {
                                    valor = perfilBanco,
                                    texto = perfilBanco
                                });
                            }
                        }
                    }

                    // This company match ignores case, unlike the profile list above. Pairs with a
                    // blank user or profile are discarded.
                    var dtAcessos = ExecutaSQLDataTable(
                        "SELECT usuario,perfil FROM perfil WHERE " +
                        "lower(empresa)=lower('" +
                        empresa.Replace("'", "''") +
                        "') AND usuario IS NOT NULL AND " +
                        "trim(usuario)<>'' AND perfil IS NOT NULL AND " +
                        "trim(perfil)<>''",
                        fconexaop(), "sqlite");

                    if (dtAcessos != null)
                    {
                        foreach (DataRow row in dtAcessos.Rows)
                        {
                            var loginUsuario =
                                Convert.ToString(row["usuario"])?.Trim() ?? "";
                            var perfilUsuario =
                                Convert.ToString(row["perfil"])?.Trim() ?? "";

                            if (!string.IsNullOrWhiteSpace(loginUsuario)
                                && !string.IsNullOrWhiteSpace(perfilUsuario))
                            {
                                acessos.Add(new
                                {
                                    loginUsuario,
                                    perfil = perfilUsuario
                                });
                            }
                        }
                    }

                    // Each row of PermissoesAssistente holds one subject (user or group), one
                    // resource and three flags, and the reply exposes these rows under the name
                    // grupos. Every column read with GetString is declared NOT NULL in the table.
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText =
                            "SELECT SujeitoTipo,Sujeito,RecursoTipo,RecursoId,\r\n" +
                            "                    PodeUsar,PerguntaLivre,CriarAgente FROM PermissoesAssistente\r\n" +
                            "                    WHERE lower(Empresa)=lower(@empresa)";
                        cmd.Parameters.AddWithValue("@empresa", empresa);

                        using var dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            grupos.Add(new
                            {
                                sujeitoTipo = dr.GetString(0),
                                sujeito = dr.GetString(1),
                                recursoTipo = dr.GetString(2),
                                recursoId = dr.GetString(3),
                                podeUsar = dr.GetInt32(4) == 1,
                                perguntaLivre = dr.GetInt32(5) == 1,
                                criarAgente = dr.GetInt32(6) == 1
                            });
                        }
                    }

                    // Data sources are listed with their comma-separated authorized users;
                    // coalesce turns a NULL list into an empty string.
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText =
                            "SELECT Id,Nome,coalesce(UsuariosAutorizados,'') FROM FontesDadosAgentes WHERE lower(Empresa)=lower(@empresa) ORDER BY Nome";

                        cmd.Parameters.AddWithValue("@empresa", empresa);

                        using var dr = cmd.ExecuteReader();

                        while (dr.Read())
                        {
                            agentes.Add(new
                            {
                                id = dr.GetInt64(0),
                                tipo = "Fonte de dados",
                                nome = dr.GetString(1),
                                usuarios = dr.IsDBNull(2) ? "" : dr.GetString(2)
                            });
                        }
                    }

                    using (var cmd = con.CreateCommand())
                    {
                        // Query agents are the alert rows with ComponenteId 'AGENTE_QUERY', newest
                        // first. Their settings are JSON stored in CampoWhats, possibly as a JSON
                        // string that contains JSON, which RaizJson unwraps.
                        cmd.CommandText =
                            "SELECT id,coalesce(CampoWhats,''),coalesce(Login,'') FROM Alertas\r\n                    WHERE Empresa=@empresa AND ComponenteId='AGENTE_QUERY' ORDER BY id DESC";
                        cmd.Parameters.AddWithValue("@empresa", empresa);

                        using var dr = cmd.ExecuteReader();

                        while (dr.Read())
                        {
                            // This is the default display name when the JSON has no 'nome', e.g.
                            // 'Agente 42'.
                            var nomeAgente = "Agente " + dr.GetInt64(0);
                            var autorizados = new List<string>();

                            // Unparseable JSON keeps the default name and an empty authorized list
                            // instead of dropping the agent.
                            try
                            {
                                var raiz = RaizJson(dr.GetString(1));

                                if (raiz.TryGetProperty(
                                    "nome",
                                    out var nomeElemento))
                                {
                                    nomeAgente = nomeElemento.ToString();
                                }

                                // usuariosAutorizados may be an array or a comma-separated string.
                                // The string 'a, b,,c' yields a, b and c, because empty entries
                                // are removed and the others trimmed.
                                if (raiz.TryGetProperty(
                                    "usuariosAutorizados",
                                    out var usuariosElemento))
                                {
                                    if (usuariosElemento.ValueKind ==
                                        JsonValueKind.Array)
                                    {
                                        foreach (var item in usuariosElemento.EnumerateArray())
                                        {
                                            autorizados.Add(item.ToString());
                                        }
                                    }
                                    else if (usuariosElemento.ValueKind ==
                                        JsonValueKind.String)
                                    {
                                        autorizados.AddRange(
                                            (usuariosElemento.GetString() ?? "")
                                                .Split(
                                                    ',',
                                                    StringSplitOptions.RemoveEmptyEntries
                                                    | StringSplitOptions.TrimEntries));
                                    }
                                }
                            }
                            catch
                            {
                            }

                            alertas.Add(new
                            {
                                id = dr.GetInt64(0),
                                tipo = "Agente de monitoramento",
                                nome = nomeAgente,
                                autorizados,
                                login = dr.IsDBNull(2) ? "" : dr.GetString(2)
                            });
                        }
                    }

                    // Only users with a WhatsApp number are offered here, and the friendly name
                    // falls back to the user name. Duplicates are removed by login, ignoring case,
                    // by reading the 'login' property of the anonymous objects through reflection.
                    var usuariosCadastro =
                        new List<object>();

                    var tabelaUsuarios =
                        ObtenhaClientesDatatableUsuariosAdministradores(empresa);

                    if (tabelaUsuarios != null)
                    {
                        foreach (DataRow row in tabelaUsuarios.Rows)
                        {
                            var nome = LerColunaUsuario(
                                row,
                                "Nome",
                                "nome",
                                "Usuario",
                                "usuario");

                            var amigavel = LerColunaUsuario(
                                row,
                                "Amigavel",
                                "amigavel");

                            var whatsapp = LerColunaUsuario(
                                row,
                                "whatsAPP",
                                "Whatsapp",
                                "WhatsApp",
                                "whatsapp");

                            if (string.IsNullOrWhiteSpace(whatsapp))
                                continue;

                            if (string.IsNullOrWhiteSpace(amigavel))
                                amigavel = nome;

                            if (string.IsNullOrWhiteSpace(nome)
                                || usuariosCadastro.Any(x =>
                                    string.Equals(
                                        Convert.ToString(
                                            x.GetType()
                                                .GetProperty("login")
                                                ?.GetValue(x)),
                                        nome,
                                        StringComparison.OrdinalIgnoreCase)))
                            {
                                continue;
                            }

                            usuariosCadastro.Add(new
                            {
                                login = nome,
                                amigavel
                            });
                        }
                    }

                    // The list is sorted by login in the current culture, ignoring case. The login
                    // is read through reflection because the list holds anonymous objects typed as
                    // object.
                    usuarios = usuariosCadastro
                        .OrderBy(
                            x => Convert.ToString(
                                x.GetType()
                                    .GetProperty("login")
                                    ?.GetValue(x)),
                            StringComparer.CurrentCultureIgnoreCase)
                        .ToList<object>();
                }

                return Json(new
                {
                    sucesso = true,
                    usuarios,
                    perfis,
                    acessos,
                    grupos,
                    agentes,
                    alertas
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = ex.Message
                });
            }
        }

        /// <summary>
        /// Creates a permission group when Id is not above 0; otherwise it renames the group and
        /// replaces its member list within the session company. (Empresa, Nome) is unique, so
        /// saving a name already used in the company throws, and the reply is sucesso=false with
        /// the SQLite message.
        /// </summary>
        [HttpPost("MyBI_AI/SalvarGrupoPermissoes")]
        public IActionResult SalvarGrupoPermissoes(
            [FromBody] GrupoPermissoesRequest req)
        {
            try
            {
                var empresa = Session("lempresa") ?? "";

                if (string.IsNullOrWhiteSpace(req.Nome))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = "Informe o nome do grupo."
                    });
                }

                GarantirTabelasPermissoesAssistente();

                using (var con =
                    new System.Data.SQLite.SQLiteConnection(
                        fconexaoalertas()))
                {
                    con.Open();

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = req.Id > 0
                            ? "UPDATE GruposPermissoesAssistente SET Nome=@nome,Usuarios=@usuarios WHERE Id=@id AND Empresa=@empresa"
                            : "INSERT INTO GruposPermissoesAssistente(Empresa,Nome,Usuarios) VALUES(@empresa,@nome,@usuarios)";
                        // Every parameter is bound for both statements, including @id, which only
                        // the UPDATE references.
                        cmd.Parameters.AddWithValue("@id", req.Id);
                        cmd.Parameters.AddWithValue("@empresa", empresa);
                        cmd.Parameters.AddWithValue("@nome", req.Nome.Trim());
                        cmd.Parameters.AddWithValue(
                            "@usuarios",
                            req.Usuarios ?? "");

                        cmd.ExecuteNonQuery();

                        return Json(new
                        {
                            sucesso = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = ex.Message
                });
            }
        }

        /// <summary>
        /// Upserts one permission row. The primary key is (Empresa, SujeitoTipo, Sujeito,
        /// RecursoTipo, RecursoId), so INSERT OR REPLACE overwrites all three flags of an existing
        /// row instead of merging them. Missing subject and resource types default to 'usuario' and
        /// 'fonte'.
        /// </summary>
        [HttpPost("MyBI_AI/SalvarPermissaoAssistente")]
        public IActionResult SalvarPermissaoAssistente(
            [FromBody] PermissaoAssistenteRequest req)
        {
            try
            {
                var empresa = Session("lempresa") ?? "";

                GarantirTabelasPermissoesAssistente();

                using (var con =
                    new System.Data.SQLite.SQLiteConnection(
                        fconexaoalertas()))
                {
                    con.Open();

                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText =
                            @"INSERT OR REPLACE INTO PermissoesAssistente
                (Empresa,SujeitoTipo,Sujeito,RecursoTipo,RecursoId,PodeUsar,PerguntaLivre,CriarAgente)
                VALUES(@empresa,@st,@s,@rt,@r,@usar,@livre,@criar)";
                        cmd.Parameters.AddWithValue("@empresa", empresa);
                        cmd.Parameters.AddWithValue(
                            "@st",
                            req.SujeitoTipo ?? "usuario");
                        cmd.Parameters.AddWithValue(
                            "@s",
                            req.Sujeito ?? "");
                        cmd.Parameters.AddWithValue(
                            "@rt",
                            req.RecursoTipo ?? "fonte");
                        cmd.Parameters.AddWithValue(
                            "@r",
                            req.RecursoId ?? "");
                        cmd.Parameters.AddWithValue(
                            "@usar",
                            req.PodeUsar ? 1 : 0);
                        cmd.Parameters.AddWithValue(
                            "@livre",
                            req.PerguntaLivre ? 1 : 0);
                        cmd.Parameters.AddWithValue(
                            "@criar",
                            req.CriarAgente ? 1 : 0);

                        cmd.ExecuteNonQuery();

                        return Json(new
                        {
                            sucesso = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = ex.Message
                });
            }
        }

        /// <summary>
        /// Creates the group table, unique by company and name, and the permission table, keyed by
        /// company, subject and resource. Both statements run in one command and do nothing when
        /// the tables already exist.
        /// </summary>
        private void GarantirTabelasPermissoesAssistente()
        {
            using var con =
                new System.Data.SQLite.SQLiteConnection(
                    fconexaoalertas());

            con.Open();

            using var cmd = con.CreateCommand();

            cmd.CommandText = @"
          CREATE TABLE IF NOT EXISTS GruposPermissoesAssistente(
            Id INTEGER PRIMARY KEY AUTOINCREMENT, Empresa TEXT NOT NULL, Nome TEXT NOT NULL, Usuarios TEXT,
            UNIQUE(Empresa,Nome));
          CREATE TABLE IF NOT EXISTS PermissoesAssistente(
            Empresa TEXT NOT NULL,SujeitoTipo TEXT NOT NULL,Sujeito TEXT NOT NULL,
            RecursoTipo TEXT NOT NULL,RecursoId TEXT NOT NULL,PodeUsar INTEGER DEFAULT 0,
            PerguntaLivre INTEGER DEFAULT 0,CriarAgente INTEGER DEFAULT 0,
            PRIMARY KEY(Empresa,SujeitoTipo,Sujeito,RecursoTipo,RecursoId));";

            cmd.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Suggests template agents for a business segment given the query's fields. Fields arrive
        /// as JSON strings or objects and are reduced to names by ObterNomeCampo. Blank names are
        /// dropped before CriarSugestoes filters the templates.
        /// </summary>
        [HttpPost("MyBI_AI/SugerirAgentes")]
        public IActionResult SugerirAgentes(
            [FromBody] SugerirAgentesRequest req)
        {
            try
            {
                var campos = req.Campos
                    .Select(ObterNomeCampo)
                    .Where(x =>
                        !string.IsNullOrWhiteSpace(x))
                    .ToList();

                var sugestoes =
                    CriarSugestoes(
                        req.Segmento,
                        campos);

                return Json(new
                {
                    sucesso = true,
                    agentes = sugestoes
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = ex.Message,
                    agentes = Array.Empty<object>()
                });
            }
        }

        /// <summary>
        /// Runs the requested agents against fresh query results. Each agent gets defaults for
        /// missing fields, is validated, has its query executed and is evaluated on its own; the
        /// first failure aborts the whole run and is logged. The reply separates raw rows read from
        /// the databases from the units the rules examined, which differ for aggregated and
        /// purchase-suggestion agents.
        /// </summary>
        [HttpPost("MyBI_AI/Executar")]
        public IActionResult Executar(
            [FromBody] ExecutarAgentesRequest req)
        {
            try
            {
                if (req == null)
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = "A requisição de execução não foi recebida."
                    });
                }

                var empresa =
                    Session("lempresa") ?? "";

                if (string.IsNullOrWhiteSpace(empresa))
                {
                    empresa =
                        req.Empresa ?? "";
                }
                
                var agentesExecucao =
                    req.Agentes
                    ?? new List<AgenteConfig>();

                // A non-empty AgenteId narrows the list to the matching agent, comparing ids as
                // text and ignoring case. Null entries are filtered out here, but not when no id
                // is given.
                if (!string.IsNullOrWhiteSpace(req.AgenteId))
                {
                    agentesExecucao = agentesExecucao
                        .Where(ag =>
                            ag != null
                            && string.Equals(
                                Convert.ToString(ag.Id),
                                req.AgenteId,
                                StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                // An id that matches nothing produces the same 'no agent selected' reply as an
                // empty list.
                if (agentesExecucao.Count == 0)
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = traduz("Nenhum agente foi selecionado.")
                    });
                }

                var todosResultados =
                    new List<ResultadoAgente>();

                int totalLinhasProcessadas = 0;

                foreach (var agente in agentesExecucao)
                {
                    if (agente == null)
                    {
                        throw new Exception(
                            "Foi recebido um agente nulo."
                        );
                    }

                    // Null fields get defaults before validation, with '>' as the operator and
                    // 'campo' as the comparison type. The agent objects from the request are
                    // modified in place.
                    agente.Nome ??= "";
                    agente.Conexao ??= "";
                    agente.Query ??= "";
                    agente.Campo1 ??= "";
                    agente.Campo2 ??= "";
                    agente.Valor ??= "";
                    agente.Operador ??= ">";
                    agente.TipoComparacao ??= "campo";
                    agente.Mensagem ??= "";

                    if (string.IsNullOrWhiteSpace(agente.Conexao))
                    {
                        throw new Exception(
                            "O agente '" + agente.Nome +
                            "' não possui conexão.");
                    }

                    if (string.IsNullOrWhiteSpace(agente.Query))
                    {
                        throw new Exception(
                            "O agente '" + agente.Nome +
                            "' não possui query.");
                    }

                    if (string.IsNullOrWhiteSpace(agente.Campo1))
                    {
                        throw new Exception(
                            "O agente '" + agente.Nome +
                            "' não possui o primeiro campo.");
                    }

                    // A 'campo' comparison needs a second column and a 'valor' comparison needs a
                    // manual value; other comparison types need neither here.
                    if ((agente.TipoComparacao
                        ?? "campo").Equals(
                            "campo",
                            StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrWhiteSpace(
                            agente.Campo2))
                    {
                        throw new Exception(
                            "O agente '" + agente.Nome +
                            "' não possui o segundo campo.");
                    }

                    if ((agente.TipoComparacao
                        ?? "campo").Equals(
                            "valor",
                            StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrWhiteSpace(
                            agente.Valor))
                    {
                        throw new Exception(
                            "O agente '" + agente.Nome +
                            "' não possui o valor manual.");
                    }
                    
                    var erroQuery =
                        ValidarQuerySomenteLeitura(
                            agente.Query);

                    if (!string.IsNullOrWhiteSpace(erroQuery))
                    {
                        throw new Exception(
                            "Agente '" + agente.Nome +
                            "': " + erroQuery);
                    }

                    if (string.IsNullOrWhiteSpace(agente.Conexao))
                    {
                        throw new Exception(
                            "A string da conexão '" +
                            agente.Conexao +
                            "' está vazia.");
                    }

                    DataTable dt;

                    try
                    {
                        // Query and rule errors are rethrown with the agent's name and the
                        // original exception as inner exception, so the log written in the outer
                        // catch keeps the full chain.
                        dt = ExecutarQuery(
                            agente.Conexao,
                            agente.Query);
                    }
                    catch (Exception queryException)
                    {
                        throw new Exception(
                            $"Erro ao executar a query do agente " +
                            $"'{agente.Nome}': " +
                            queryException.Message,
                            queryException);
                    }

                    if (dt == null)
                    {
                        throw new Exception(
                            "A query do agente '" +
                            agente.Nome +
                            "' não retornou um DataTable.");
                    }

                    // Counts the raw rows returned by the database; the reply reports this total
                    // as totalLinhasConsultadas.
                    totalLinhasProcessadas +=
                        dt.Rows.Count;

                    List<ResultadoAgente> resultadosAgente;

                    try
                    {
                        // Agents are evaluated one at a time, so each sees only the rows of its
                        // own query.
                        resultadosAgente =
                            AvaliarAgentes(
                                dt,
                                new List<AgenteConfig>
                                {
                                    agente
                                });
                    }
                    catch (Exception regraException)
                    {
                        throw new Exception(
                            $"Erro ao avaliar a regra do agente " +
                            $"'{agente.Nome}': " +
                            regraException.Message,
                            regraException);
                    }

                    if (resultadosAgente != null)
                    {
                        todosResultados.AddRange(
                            resultadosAgente);
                    }
                }

                // The reply's names differ from the locals. Its totalLinhasProcessadas is the sum
                // of QuantidadeAnalisada, which counts rows, grouped results or products, while
                // the raw row count goes out as totalLinhasConsultadas. unidadeAnalise becomes
                // 'produtos' when any result analysed products.
                return Json(new
                {
                    sucesso = true,
                    totalLinhasConsultadas =
                        totalLinhasProcessadas,
                    totalLinhasProcessadas =
                        todosResultados.Sum(r =>
                            r.QuantidadeAnalisada),
                    unidadeAnalise =
                        todosResultados.Any(r =>
                            string.Equals(
                                r.UnidadeAnalise,
                                "produtos",
                                StringComparison.OrdinalIgnoreCase))
                            ? "produtos"
                            : "linhas",
                    executadoEm =
                        DateTime.Now,
                    resultados =
                        todosResultados
                });
            }
            catch (Exception ex)
            {
                // The full exception text, including inner exceptions and the stack, goes to the
                // log; the user sees only the top message.
                grava_log(
                    "MyBI_AI_Executar",
                    ex.ToString(),
                    "",
                    0);

                return Json(new
                {
                    sucesso = false,
                    erro = "Erro ao executar agentes: " +
                        ex.Message
                });
            }
        }

        /// <summary>
        /// Runs the selected agents the way Executar does and returns the results either as a
        /// downloadable, indented JSON file or as a standalone HTML page. Unlike Executar, it fills
        /// no defaults and relies on ValidarAgenteParaExecucao. Errors come back as HTTP 400 with
        /// translated plain text.
        /// </summary>
        [HttpPost("MyBI_AI/Exportar")]
        public IActionResult Exportar(
            [FromBody] ExportarAgentesRequest req)
        {
            try
            {
                var empresa =
                    Session("lempresa");

                var agentesExportacao =
                    req.Agentes
                    ?? new List<AgenteConfig>();

                if (!string.IsNullOrWhiteSpace(req.AgenteId))
                {
                    agentesExportacao = agentesExportacao
                        .Where(a => string.Equals(
                            Convert.ToString(a.Id),
                            req.AgenteId,
                            StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                if (agentesExportacao.Count == 0)
                {
                    return BadRequest(traduz(
                        "Nenhum agente foi selecionado."));
                }

                var todosResultados =
                    new List<ResultadoAgente>();

                int totalLinhasProcessadas = 0;

                // Without the defaults Executar applies, a null operator or comparison type
                // reaches AvaliarAgentes unchanged. Comparar treats a null operator as equality,
                // and a null comparison type selects the manual value.
                foreach (var agente in agentesExportacao)
                {
                    ValidarAgenteParaExecucao(agente);

                    var dt =
                        ExecutarQuery(
                            agente.Conexao,
                            agente.Query);

                    totalLinhasProcessadas +=
                        dt.Rows.Count;

                    todosResultados.AddRange(
                        AvaliarAgentes(
                            dt,
                            new List<AgenteConfig>
                            {
                                agente
                            }));
                }

                // Only 'json', in any case, selects the JSON file; any other or missing format
                // produces HTML.
                if (string.Equals(
                    req.Formato,
                    "json",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // JsonOptions(true) writes camelCase names, indents the output and omits null
                    // properties, so absent values do not appear in the file.
                    var json = JsonSerializer.Serialize(new
                    {
                        projeto = req.Modulo,
                        empresa = empresa,
                        executadoEm = DateTime.Now,
                        totalLinhasProcessadas =
                            totalLinhasProcessadas,
                        totalLinhasAnalisadas =
                            todosResultados.Sum(r =>
                                r.QuantidadeAnalisada),
                        resultados = todosResultados
                    }, JsonOptions(true));

                    var bytes =
                        Encoding.UTF8.GetBytes(json);

                    // The file name is the module with characters invalid in file names replaced
                    // by '_', then '_agentes_', a local timestamp and '.json'. A module 'a/b'
                    // gives 'a_b_agentes_' followed by yyyyMMdd_HHmmss.
                    string nomeJson =
                        NormalizarNomeArquivo(
                            req.Modulo) +
                        "_agentes_" +
                        DateTime.Now.ToString(
                            "yyyyMMdd_HHmmss") +
                        ".json";

                    return File(
                        bytes,
                        "application/json; charset=utf-8",
                        nomeJson);
                }

                string html =
                    MontarHtmlExportacao(
                        req.Modulo,
                        empresa,
                        totalLinhasProcessadas,
                        todosResultados);

                return Content(
                    html,
                    "text/html; charset=utf-8",
                    Encoding.UTF8);
            }
            catch (Exception ex)
            {
                return BadRequest(traduz(
                    "Erro ao exportar: " + ex.Message));
            }
        }

        /// <summary>
        /// Runs the single agent chosen by AgenteId and posts its results as JSON to the agent's
        /// EndpointErp. A non-success status is returned as an error with the status code and the
        /// response body. On success, the ERP's body is passed back to the caller.
        /// </summary>
        [HttpPost("MyBI_AI/EnviarErp")]
        public async Task<IActionResult> EnviarErp(
            [FromBody] ExecutarAgentesRequest req)
        {
            try
            {
                var empresa =
                    Session("lempresa");

                // Only the first agent whose id matches is used. A null agent list gives null and
                // the 'not found' reply.
                var agente =
                    req.Agentes?.FirstOrDefault(a =>
                        string.Equals(
                            Convert.ToString(a.Id),
                            req.AgenteId,
                            StringComparison.OrdinalIgnoreCase));

                if (agente == null)
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = traduz("Agente não encontrado.")
                    });
                }

                if (string.IsNullOrWhiteSpace(
                    agente.EndpointErp))
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro = traduz(
                            "Endpoint ERP não configurado.")
                    });
                }

                ValidarAgenteParaExecucao(agente);

                var dt =
                    ExecutarQuery(
                        agente.Conexao,
                        agente.Query);

                var resultados =
                    AvaliarAgentes(
                        dt,
                        new List<AgenteConfig>
                        {
                            agente
                        });

                // In this payload, totalLinhasProcessadas is the raw row count of the query, not
                // the analysed units.
                var payload = new
                {
                    projeto = req.Modulo,
                    empresa = empresa,
                    agenteId = Convert.ToString(agente.Id),
                    agente = agente.Nome,
                    conexao = agente.Conexao,
                    executadoEm = DateTime.Now,
                    totalLinhasProcessadas = dt.Rows.Count,
                    resultados = resultados
                };

                var http =
                    _httpClientFactory.CreateClient();

                // JsonOptions(false) produces compact camelCase JSON without null properties. The
                // response is disposed when the method ends.
                using var resposta =
                    await http.PostAsJsonAsync(
                        agente.EndpointErp,
                        payload,
                        JsonOptions(false));

                // The body is read before the status check so it can go into either the error
                // reply or the success reply.
                var corpoResposta =
                    await resposta.Content.ReadAsStringAsync();

                if (!resposta.IsSuccessStatusCode)
                {
                    return Json(new
                    {
                        sucesso = false,
                        erro =
                            $"ERP retornou HTTP " +
                            $"{(int)resposta.StatusCode}: " +
                            corpoResposta
                    });
                }

                return Json(new
                {
                    sucesso = true,
                    mensagem = traduz(
                        "Dados enviados ao ERP com sucesso."),
                    resposta = corpoResposta
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    sucesso = false,
                    erro = traduz(
                        "Erro ao enviar ao ERP: " +
                        ex.Message)
                });
            }
        }
        
        /// <summary>
        /// Throws with a message naming the agent when connection, query or rule settings are
        /// missing, or when the query breaks the read-only rules. A null TipoComparacao is not
        /// treated as 'campo' here, so it requires neither a second field nor a manual value.
        /// </summary>
        private void ValidarAgenteParaExecucao(
            AgenteConfig agente)
        {
            if (string.IsNullOrWhiteSpace(
                agente.Conexao))
            {
                throw new Exception(
                    "O agente '" + agente.Nome +
                    "' não possui conexão configurada.");
            }

            if (string.IsNullOrWhiteSpace(
                agente.Query))
            {
                throw new Exception(
                    "O agente '" + agente.Nome +
                    "' não possui query configurada.");
            }

            var erroQuery =
                ValidarQuerySomenteLeitura(
                    agente.Query);

            if (!string.IsNullOrWhiteSpace(erroQuery))
            {
                throw new Exception(
                    "Agente '" +
                    agente.Nome +
                    "': " +
                    erroQuery);
            }

            if (string.IsNullOrWhiteSpace(
                agente.Campo1))
            {
                throw new Exception(
                    "O agente '" + agente.Nome +
                    "' não possui o primeiro campo da regra.");
            }

            if (string.Equals(
                    agente.TipoComparacao,
                    "campo",
                    StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(
                    agente.Campo2))
            {
                throw new Exception(
                    "O agente '" + agente.Nome +
                    "' não possui o segundo campo da regra.");
            }

            if ((agente.TipoComparacao ?? "campo")
                    .Equals(
                        "valor",
                        StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(
                    agente.Valor))
            {
                throw new Exception(
                    "O agente '" + agente.Nome +
                    "' não possui o valor manual da regra.");
            }
        }

        /// <summary>
        /// Reads every registered connection of the company, ordered by name, from the connections
        /// database. SqlTexto doubles apostrophes so the company can be embedded in the literal.
        /// </summary>
        private DataTable CarregarConexoesEmpresa(string empresa)
        {
            var sql =
                "SELECT * FROM conexoes " +
                "WHERE empresa='" + SqlTexto(empresa) + "' " +
                "ORDER BY nome";

            return ExecutaSQLDataTable(
                sql,
                fconexaocon(),
                "sqlite");
        }

        /// <summary>
        /// Executa a consulta de uma fonte de dados de agente.
        /// </summary>
        internal DataTable ExecutarQueryFonteAgente(
            string conexao,
            string query,
            string empresa,
            int timeoutSegundos = 0,
            string usuarioConexao = "")
        {
            // Internal entry point to the private ExecutarQuery with the same arguments. Like
            // ExecutarQuery, it throws instead of returning null when no table comes back.
            return ExecutarQuery(
                conexao,
                query,
                empresa,
                timeoutSegundos,
                usuarioConexao);
        }

        /// <summary>
        /// Valida uma consulta como somente leitura.
        /// </summary>
        internal string ValidarQueryFonteAgente(
            string query)
        {
            // A null query is validated as empty, which returns the 'Informe a consulta' message.
            return ValidarQuerySomenteLeitura(query ?? "");
        }

        /// <summary>
        /// Resolves a named connection of the company and runs one query through it. It expands
        /// context markers in the query, loads and decrypts the connection row, builds a provider
        /// connection string for the database type, adjusts that string, and executes through
        /// ExecutaSQLDataTable. A missing connection, an unsupported type or a null result raises
        /// an exception, so callers never receive null.
        /// </summary>
        private DataTable ExecutarQuery(string conexao, string query, string empresaForcada = "", int timeoutSegundos = 0, string usuarioConexao = "")
        {
            string cryptografia,
            nomeb,
            nomec;

            // A forced company, as TestarFonteDados passes, overrides the session company.
            var empresa = string.IsNullOrWhiteSpace(empresaForcada)
                ? Session("lempresa")
                : empresaForcada;

            // Context values are read from ContextManager first and fall back to the session, so a
            // context set for the request takes precedence over the logged-in session.
            string loginContexto = ContextManager.GetValue("login") ?? Session("login") ?? "";
            string amigavelContexto = ContextManager.GetValue("amigavel") ?? Session("amigavel") ?? "";
            string grupoContexto = ContextManager.GetValue("grupousuario") ?? Session("grupousuario") ?? "";
            string moduloContexto = ContextManager.GetValue("modulo") ?? Session("modulo") ?? "";

            if (string.IsNullOrWhiteSpace(moduloContexto))
                moduloContexto = "MYBI_AI";

            // Markers are expanded with company, module, login, friendly name and user group.
            // TestarQuery, TestarFonteDados, Executar, Exportar and EnviarErp all validate the
            // query text before this expansion.
            query = ExpandirMarcadoresFonteAgente(
                query ?? "",
                empresa ?? "",
                moduloContexto,
                loginContexto,
                amigavelContexto,
                grupoContexto);
            // The connection must match name, company and user. A blank usuarioConexao matches
            // only rows whose usuario is NULL or empty, all three values have their apostrophes
            // doubled, and only the first matching row is used.
            var dt = ExecutaSQLDataTable("Select * from conexoes where nome='" + SqlTexto(conexao) + "' and empresa='" + SqlTexto(empresa) + "' and coalesce(usuario,'')='" + SqlTexto(usuarioConexao) + "'", fconexaocon(), "sqlite");
            if (dt == null || dt.Rows.Count == 0)
            {
                throw new Exception(
                    "A conexão '" + conexao + "' não foi encontrada para a empresa atual. " +
                    "Verifique o contexto e o cadastro da conexão.");
            }

            // Server, datasource, password and login are stored encrypted and are decrypted with
            // decifrar; the type is read as stored.
            string tipo_banco = snull(dt.Rows[0]["tipo"],"");
            string servidor = decifrar(snull(dt.Rows[0]["servidor"], ""), false,false,"");
            string datasource = decifrar(snull(dt.Rows[0]["datasource"], ""), false,false,"");
            string senha = decifrar(snull(dt.Rows[0]["senha"], ""), false, false, "");
            string login = decifrar(snull(dt.Rows[0]["login"], ""), false, false, "");
            string CString = snull(dt.Rows[0]["cstring"], "");
            string tipo = tipo_banco;

            // The stored connection string is decrypted as well. Any literal '#senha#' in it is
            // replaced by the decrypted password, so 'Pwd=#senha#' becomes 'Pwd=' followed by the
            // password.
            CString = Strings.Replace(decifrar(CString, false, false, ""), "#senha#", senha);

            // From here on, cryptografia holds the server text, which some branches below trim to
            // the host only, and nomeb and nomec hold the login and the password.
            cryptografia = servidor;
            nomeb = login;
            nomec = senha;
            string conn_string = "";

            // The raw type is logged on every call.
            grava_log("tipo: " + tipo, "", "", 0);

            // The type is matched trimmed and lower-cased. For most types, a non-blank stored
            // connection string takes priority over one built from server, login, password and
            // datasource.
            switch (Strings.Trim(tipo.ToLower()))
            {
                case "sap hana":
                    string port = "";
                    // The server may carry a port after a colon. Strings.InStr is 1-based, so for
                    // 'host:30015' it returns 5; Mid from 6 gives the port '30015' and Mid(1, 4)
                    // gives 'host'. posspace belongs to the switch block, so the MySQL and
                    // PostgreSQL branches reuse it.
                    var posspace = Strings.InStr(cryptografia, ":");
                    if (posspace > 0)
                    {
                        port = Strings.Mid(cryptografia, posspace + 1, cryptografia.Length);
                        cryptografia = Strings.Mid(cryptografia, 1, posspace - 1);
                    }

                    if (!string.IsNullOrEmpty(Strings.Trim(CString)))
                    {
                        conn_string = CString;
                    }
                    else if (!string.IsNullOrEmpty(Strings.Trim(port)))
                    {
                        // int.Parse throws on a non-numeric port, and that error surfaces as the
                        // request's error.
                        conn_string = HanaConnectionProvider.GetConnectionString(cryptografia, int.Parse(port), nomeb, nomec, datasource);
                    }
                    else
                    {
                        throw new Exception("A conexão SAP HANA não possui porta nem string de conexão configurada.");
                    }
                    break;
                case "oracle":
                    if (string.IsNullOrEmpty(Strings.Trim(CString)))
                    {
                        conn_string = DevExpress.Xpo.DB.OracleConnectionProvider.GetConnectionString(cryptografia, nomeb, nomec);
                    }
                    else
                    {
                        conn_string = CString;
                    }
                    break;
                case "sybase":
                    if (!string.IsNullOrEmpty(Strings.Trim(CString)))
                    {
                        conn_string = CString;
                    }
                    else
                    {
                        // For Sybase, any text from the first '/' on is dropped from the server,
                        // so 'srv/x' becomes 'srv'.
                        var checkervalo = Strings.InStr(cryptografia, "/");
                        if (checkervalo > 0)
                        {
                            cryptografia = Strings.Mid(cryptografia, 1, checkervalo - 1);
                        }
                        conn_string = AsaConnectionProvider.GetConnectionString(cryptografia, datasource, nomeb, nomec);
                    }
                    break;
                case "sqlite":
                    if (string.IsNullOrEmpty(Strings.Trim(CString)))
                    {
                        // The SQLite file comes from datasource and falls back to the server
                        // field.
                        string sqliteFile = !string.IsNullOrWhiteSpace(datasource)
                            ? datasource
                            : cryptografia;

                        if (string.IsNullOrWhiteSpace(sqliteFile))
                        {
                            throw new Exception(
                                "A conexão SQLite '" + conexao + "' não possui o arquivo do banco configurado.");
                        }

                        conn_string = DevExpress.Xpo.DB.SQLiteConnectionProvider.GetConnectionString(sqliteFile);
                    }
                    else
                    {
                        conn_string = CString;
                    }
                    break;
                case "sql":
                    if (string.IsNullOrEmpty(Strings.Trim(CString)))
                    {
                        // Connection strings built for MS SQL get TrustServerCertificate=True
                        // appended; a stored connection string is used unchanged.
                        conn_string = DevExpress.Xpo.DB.MSSqlConnectionProvider.GetConnectionString(cryptografia, nomeb, nomec, datasource);

                        conn_string += ";TrustServerCertificate=True;";
                    }
                    else
                    {
                        conn_string = CString;
                    }
                    break;
                case "access":
                    throw new Exception(
                        "Conexões Microsoft Access não são suportadas no servidor Linux.");
                case "mysql":
                    string port1 = "";
                    // The host:port split works as for SAP HANA. Any non-empty stored string, even
                    // one of whitespace only, is used as is. Otherwise the overload with a port is
                    // chosen only when a port was present.
                    posspace = Strings.InStr(cryptografia, ":");
                    if (posspace > 0)
                    {
                        port1 = Strings.Mid(cryptografia, posspace + 1, cryptografia.Length);
                        cryptografia = Strings.Mid(cryptografia, 1, posspace - 1);
                    }
                    if (CString != "")
                    {
                        conn_string = CString;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(Strings.Trim(port1)))
                        {
                            conn_string = MySqlConnectionProvider.GetConnectionString(cryptografia, int.Parse(port1), nomeb, nomec, datasource);
                        }
                        else
                        {
                            conn_string = MySqlConnectionProvider.GetConnectionString(cryptografia, nomeb, nomec, datasource);
                        }
                    }
                    break;
                case "firebird":
                    if (CString != "")
                    {
                        conn_string = CString;
                    }
                    else
                    {
                        conn_string = DevExpress.Xpo.DB.FirebirdConnectionProvider.GetConnectionString(cryptografia, nomeb, nomec, datasource);
                    }
                    break;
                case "postgre":
                    string port2 = "";
                    posspace = Strings.InStr(cryptografia, ":");
                    if (posspace > 0)
                    {
                        port2 = Strings.Mid(cryptografia, posspace + 1, cryptografia.Length);
                        cryptografia = Strings.Mid(cryptografia, 1, posspace - 1);
                    }

                    if (string.IsNullOrEmpty(Strings.Trim(CString)))
                    {
                        // Unlike MySQL, a non-numeric or missing port falls back to the overload
                        // without a port instead of throwing.
                        if (!Information.IsNumeric(port2))
                        {
                            conn_string = PostgreSqlConnectionProvider.GetConnectionString(cryptografia, nomeb, nomec, datasource);
                        }
                        else
                        {
                            conn_string = PostgreSqlConnectionProvider.GetConnectionString(cryptografia, int.Parse(port2), nomeb, nomec, datasource);
                        }
                    }
                    else
                    {
                        conn_string = CString;
                    }

                    break;
                case "oledb":
                    // OLE DB is accepted only on Windows. There the stored connection string is
                    // given to an OleDbConnection, and a schema read failure becomes an error that
                    // names OLE DB.
                    if (!OperatingSystem.IsWindows())
                    {
                        throw new PlatformNotSupportedException("OLE DB está disponível apenas no Windows.");
                    }
                    var conn_ole = new OleDbConnection(CString);
                    try
                    {
                        var sqSchema = conn_ole.GetSchema("Tables");
                    }
                    catch (Exception ex_ole)
                    {
                        throw new Exception("Não foi possível abrir a conexão OLE DB: " + ex_ole.Message, ex_ole);
                    }
                    break;
                case "odbc":
                    // For ODBC, the decrypted server field holds the whole connection string. The
                    // query must be non-empty and is logged before execution.
                    conn_string = decifrar(snull(dt.Rows[0]["servidor"], ""), false, false, "");
                    if (string.IsNullOrWhiteSpace(conn_string))
                    {
                        throw new Exception(
                            "A conexão ODBC '" + conexao + "' não possui a string de conexão configurada.");
                    }

                    if (string.IsNullOrWhiteSpace(query))
                    {
                        throw new Exception(
                            "A fonte ODBC não possui uma query salva.");
                    }

                    tipo = "odbc";
                    grava_log("MyBI_AI ODBC", query, "", 0);
                    break;
                // Any other type stops here with the stored type in the message.
                default:
                    throw new Exception(
                        "O tipo de conexão '" + tipo_banco +
                        "' não é reconhecido ou não é suportado neste servidor.");
            }

            // acha_tipoc maps the type to the name ExecutaSQLDataTable receives, and the checks
            // below compare against its result.
            tipo = acha_tipoc(tipo);
            ViewBag.TableDatadic = null;
            // Every occurrence of the literal text 'path' is replaced, case-sensitively, by the
            // application root from mpathr. The ?? keeps the original string if Replace returns
            // null.
            conn_string = Strings.Replace(conn_string, "path", mpathr(), 1, -1, CompareMethod.Binary) ?? conn_string;

            // Off Windows, backslashes in SQLite paths become '/', so paths stored in Windows
            // style still resolve.
            if (!OperatingSystem.IsWindows()
                && string.Equals(
                    acha_tipoc(tipo),
                    "sqlite",
                    StringComparison.OrdinalIgnoreCase))
            {
                conn_string = conn_string.Replace('\\', '/');
            }
            // ViewBag.conexao receives the string before any XpoProvider prefix is removed.
            ViewBag.conexao = conn_string;

            // Strings built by the DevExpress providers start with an 'XpoProvider=...;' entry.
            // Mid is 1-based, so pos + 2 starts right after the first ';', and 'XpoProvider=X;data
            // source=f' becomes 'data source=f'.
            if (Strings.InStr(Strings.LCase(conn_string), "xpoprovider", Microsoft.VisualBasic.CompareMethod.Binary) > 0)
            {
                var pos = conn_string.IndexOf(";");
                if (pos > 0)
                {
                    conn_string = Strings.Mid(conn_string, pos + 2);
                }
            }

            // For Npgsql connections, the builder forces UTF-8 for both encoding settings before
            // the string is used.
            if (string.Equals(
                acha_tipoc(tipo),
                "postgreclient",
                StringComparison.OrdinalIgnoreCase))
            {
                var connectionBuilder =
                    new NpgsqlConnectionStringBuilder(conn_string)
                    {
                        Encoding = "UTF8",
                        ClientEncoding = "UTF8"
                    };

                conn_string = connectionBuilder.ConnectionString;
            }

            // ExecutaSQLDataTable reports failure by returning null and writing the details into
            // this builder.
            var erroExecucao = new System.Text.StringBuilder();

            var resultado =
                ExecutaSQLDataTable(
                    query,
                    conn_string,
                    tipo,
                    "",
                    "",
                    timeoutSegundos,
                    erroExecucao);

            // A null result is logged with connection, type, detail and query, then raised as an
            // exception that carries the database's own message when one exists.
            if (resultado == null)
            {
                string mensagemOriginal = erroExecucao.ToString().Trim();

                grava_log(
                    "Erro ao executar fonte de dados do agente",
                    $"Conexão: {conexao}; tipo: {tipo_banco}; detalhe: " +
                    (!string.IsNullOrWhiteSpace(mensagemOriginal)
                        ? mensagemOriginal
                        : "ExecutaSQLDataTable retornou null."),
                    "Query: " + query,
                    1);

                throw new Exception(
                    !string.IsNullOrWhiteSpace(mensagemOriginal)
                        ? mensagemOriginal
                        : $"A consulta não retornou dados pela conexão '{conexao}' ({tipo_banco}).");
            }

            return resultado;
        }

        /// <summary>
        /// Applies each agent's rule to records derived from the table and builds one
        /// ResultadoAgente per agent. Depending on the agent's calculation, the records are
        /// purchase-suggestion products, aggregated groups or plain rows. A record matches when
        /// Comparar accepts Campo1 against Campo2 or the manual value. Each matching record gets a
        /// '_mensagem' entry with its placeholders filled, and the first match's message becomes
        /// the result's summary.
        /// </summary>
        private List<ResultadoAgente> AvaliarAgentes(
            DataTable dt,
            List<AgenteConfig> agentes)
        {
            var resultados =
                new List<ResultadoAgente>();

            foreach (var agente in agentes)
            {
                var ocorrencias =
                    new List<Dictionary<string, object>>();

                bool sugestaoCompras =
                    EhSugestaoCompras(agente);

                bool resultadoAgregado =
                    string.Equals(
                        agente.Calculo?.Tipo,
                        "ConsultaAgregada",
                        StringComparison.OrdinalIgnoreCase);

                // The record source is chosen here. A purchase suggestion takes precedence over
                // 'ConsultaAgregada'; anything else compares each DataTable row as a
                // case-insensitive dictionary.
                var registros =
                    sugestaoCompras
                        ? AgregarSugestaoCompras(dt, agente)
                        : resultadoAgregado
                            ? AgregarConsultaAgregada(dt, agente)
                        : dt.AsEnumerable()
                            .Select(row => LinhaParaDictionary(row))
                            .ToList();

                foreach (var registro in registros)
                {
                    // Records without the Campo1 key are skipped silently but still count in
                    // QuantidadeAnalisada.
                    if (!registro.TryGetValue(
                        agente.Campo1,
                        out var valor1))
                    {
                        continue;
                    }

                    // For 'campo' comparisons, the right side is the record's Campo2 value, or
                    // null if absent; for any other type, it is the manual Valor text. Example:
                    // Campo1 'Venda', operator '<', Campo2 'Meta' with Venda 80 and Meta 100 is a
                    // match.
                    var valor2 =
                        string.Equals(
                            agente.TipoComparacao,
                            "campo",
                            StringComparison.OrdinalIgnoreCase)
                            ? registro.GetValueOrDefault(
                                agente.Campo2)
                            : agente.Valor;

                    if (Comparar(
                        valor1,
                        agente.Operador,
                        valor2))
                    {
                        // The message is stored in the record itself, so it also travels in Dados.
                        // MontarHtmlResultadoAgente leaves this key out of its table.
                        registro["_mensagem"] =
                            SubstituirCampos(
                                agente.Mensagem,
                                registro);

                        ocorrencias.Add(registro);
                    }
                }

                // Mensagem is 'Nenhuma ocorrência.' when nothing matched and otherwise the first
                // match's expanded message. UnidadeAnalise states whether QuantidadeAnalisada
                // counts products, aggregated results or rows.
                resultados.Add(new ResultadoAgente
                {
                    AgenteId =
                        Convert.ToString(agente.Id),
                    Agente =
                        agente.Nome,
                    Regra =
                        DescreverRegra(agente),
                    Acionado =
                        ocorrencias.Count > 0,
                    Quantidade =
                        ocorrencias.Count,
                    QuantidadeAnalisada =
                        registros.Count,
                    UnidadeAnalise =
                        sugestaoCompras
                            ? "produtos"
                            : resultadoAgregado
                                ? "resultados"
                            : "linhas",
                    Mensagem =
                        ocorrencias.Count == 0
                            ? "Nenhuma ocorrência."
                            : ocorrencias[0].GetValueOrDefault(
                                "_mensagem")?.ToString()
                              ?? agente.Mensagem,
                    Dados =
                        ocorrencias,
                    Html =
                        MontarHtmlResultadoAgente(
                            agente,
                            ocorrencias)
                });
            }

            return resultados;
        }

        /// <summary>
        /// Reduces the table to aggregated records for 'ConsultaAgregada' agents. Column names come
        /// from the calculation's mapping: Principal for the value, Data for dates and Grupo for
        /// grouping. Rows are optionally filtered to a period. They are then either returned as
        /// rows, optionally sorted, or grouped by column or date granularity and reduced with sum,
        /// count, avg, min or max.
        /// </summary>
        private List<Dictionary<string, object>>
            AgregarConsultaAgregada(
                DataTable dt,
                AgenteConfig agente)
        {
            var calculo =
                agente.Calculo ?? new CalculoAgenteConfig();

            // Local helper that returns the mapped column name, or '' when the key is absent or
            // mapped to null. This lookup uses the mapping dictionary's own key comparison.
            string String(string nome) =>
                calculo.Mapeamento.TryGetValue(
                    nome,
                    out var valor)
                    ? valor ?? ""
                    : "";

            string campoValor =
                String("Principal");
            string campoData =
                String("Data");
            string campoGrupo =
                String("Grupo");

            string periodo =
                (calculo.Periodo ?? "todos")
                    .Trim()
                    .ToLowerInvariant()
                    .Replace(' ', '_');

            string granularidade =
                (calculo.Granularidade ?? "")
                    .Trim()
                    .ToLowerInvariant();

            // When the mapped value column is blank or absent from the result, Campo1 is used as
            // the value column.
            if (string.IsNullOrWhiteSpace(campoValor)
                || !dt.Columns.Contains(campoValor))
            {
                campoValor = agente.Campo1;
            }

            bool usarPeriodo =
                periodo != "todos";

            if (usarPeriodo)
            {
                if (string.IsNullOrWhiteSpace(campoData)
                    || !dt.Columns.Contains(campoData))
                {
                    // Finds a date column. Candidates are DateTime columns or columns whose name
                    // contains data, date, emissao, movimento, competencia or periodo. Exact
                    // 'data' or 'date' ranks first, other matching names next, and DateTime
                    // columns with other names last. The first candidate with a parsable date
                    // among its first 20 rows is chosen, or '' if none has one.
                    campoData = dt.Columns
                        .Cast<DataColumn>()
                        .Where(c => c.DataType ==
                                typeof(DateTime)
                            || Regex.IsMatch(
                                c.ColumnName,
                                @"(data|date|emissao|movimento|competencia|periodo)",
                                RegexOptions.IgnoreCase))
                        .OrderBy(c =>
                            Regex.IsMatch(
                                c.ColumnName,
                                @"^(data|date)$",
                                RegexOptions.IgnoreCase) ? 0 :
                            Regex.IsMatch(
                                c.ColumnName,
                                @"(data|date|emissao|movimento|competencia|periodo)",
                                RegexOptions.IgnoreCase) ? 1 : 2)
                        .Select(c => c.ColumnName)
                        .FirstOrDefault(nome =>
                        {
                            return dt.AsEnumerable()
                                .Take(20)
                                .Any(row =>
                                    TentarData(
                                        ValorLinha(row, nome),
                                        out _));
                        }) ?? "";
                }
            }

            var agora = DateTime.Now;
            var hoje = agora.Date;
            // Weeks start on Monday. DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives 6 for
            // Sunday, 0 for Monday and 2 for Wednesday, which is the number of days to step back.
            int diasDesdeSegunda =
                ((int)hoje.DayOfWeek + 6) % 7;
            var inicioSemana =
                hoje.AddDays(-diasDesdeSegunda);

            IEnumerable<DataRow> linhas =
                dt.AsEnumerable();

            if (usarPeriodo
                && !string.IsNullOrWhiteSpace(campoData)
                && dt.Columns.Contains(campoData))
            {
                // With a period active, rows whose date cannot be parsed are dropped. An
                // unrecognized period name keeps every row that has a parsable date.
                linhas = linhas.Where(row =>
                {
                    if (!TentarData(
                        ValorLinha(row, campoData),
                        out var data))
                    {
                        return false;
                    }

                    // Week ranges are half-open, from the week start up to but not including the
                    // start plus 7 days. 'mes_anterior' uses AddMonths(-1), so in January it
                    // selects December of the previous year.
                    return periodo switch
                    {
                        "hoje" =>
                            data.Date == hoje,
                        "ontem" =>
                            data.Date == hoje.AddDays(-1),
                        "semana_atual" =>
                            data.Date >= inicioSemana
                            && data.Date <
                                inicioSemana.AddDays(7),
                        "semana_anterior" =>
                            data.Date >=
                                inicioSemana.AddDays(-7)
                            && data.Date < inicioSemana,
                        "mes_atual" =>
                            data.Year == agora.Year
                            && data.Month == agora.Month,
                        "mes_anterior" =>
                            data.Year ==
                                agora.AddMonths(-1).Year
                            && data.Month ==
                                agora.AddMonths(-1).Month,
                        "ano_atual" =>
                            data.Year == agora.Year,
                        "ano_anterior" =>
                            data.Year == agora.Year - 1,
                        _ => true
                    };
                });
            }

            // With no grouping column and no granularity, rows are returned one by one. They are
            // sorted by the numeric value when Ordem is 'asc' or 'desc', with non-numeric values
            // counting as 0. This path needs a Campo1 column; without it, every row falls through
            // to a single group with an empty key.
            if (string.IsNullOrWhiteSpace(campoGrupo)
                && string.IsNullOrWhiteSpace(granularidade)
                && dt.Columns.Contains(agente.Campo1))
            {
                if (calculo.Ordem == "asc")
                {
                    linhas = linhas.OrderBy(row =>
                    {
                        return TentarDecimal(
                            ValorLinha(row, campoValor),
                            out var valor)
                                ? valor
                                : decimal.Zero;
                    });
                }
                else if (calculo.Ordem == "desc")
                {
                    linhas =
                        linhas.OrderByDescending(row =>
                    {
                        return TentarDecimal(
                            ValorLinha(row, campoValor),
                            out var valor)
                                ? valor
                                : decimal.Zero;
                    });
                }

                return linhas
                    .Select(LinhaParaDictionary)
                    .ToList();
            }

            // The group key is the grouping column's text when that column exists. Otherwise it is
            // the date formatted by granularity: 'ano' or 'year' gives yyyy, 'mes', 'month' or
            // 'ano_mes' gives yyyy-MM, and 'dia' or 'day' gives yyyy-MM-dd. Failing both, the key
            // is ''. Keys ignore case, and rows without a parsable date share the '' group.
            var grupos =
                linhas.GroupBy(
                    row =>
                    {
                        if (!string.IsNullOrWhiteSpace(
                            campoGrupo)
                            && dt.Columns.Contains(campoGrupo))
                        {
                            return Convert.ToString(
                                ValorLinha(
                                    row,
                                    campoGrupo))
                                ?? "";
                        }

                        if (!string.IsNullOrWhiteSpace(
                            granularidade)
                            && !string.IsNullOrWhiteSpace(
                                campoData)
                            && TentarData(
                                ValorLinha(
                                    row,
                                    campoData),
                                out var dataGrupo))
                        {
                            return granularidade switch
                            {
                                "year" or "ano"
                                    => dataGrupo.ToString("yyyy"),
                                "mes" or "month"
                                    or "ano_mes"
                                    => dataGrupo
                                        .ToString("yyyy-MM"),
                                "day" or "dia"
                                    => dataGrupo
                                        .ToString("yyyy-MM-dd"),
                                _ => ""
                            };
                        }

                        return "";
                    },
                    StringComparer.OrdinalIgnoreCase);

            var resultado =
                new List<Dictionary<string, object>>();

            foreach (var grupo in grupos)
            {
                // Only values that parse as decimals take part in the numeric operations.
                var valores = grupo
                    .Select(row => ValorLinha(
                        row,
                        campoValor))
                    .Select(valor => TentarDecimal(
                        valor,
                        out var numero)
                            ? numero
                            : (decimal?)null)
                    .Where(v => v.HasValue)
                    .Select(v => v.Value)
                    .ToList();

                // 'count' counts every row of the group, numeric or not. avg, min and max give 0
                // for a group with no numeric values, and any other or missing operation sums.
                // Values '10', 'x' and '20' give sum 30, count 3 and avg 15.
                decimal valorAgregado =
                    (calculo.OperacaoPrincipal ?? "sum")
                        .Trim()
                        .ToLowerInvariant() switch
                    {
                        "count" =>
                            grupo.Count(),
                        "avg" or "media" =>
                            valores.Count > 0
                                ? valores.Average()
                                : decimal.Zero,
                        "min" =>
                            valores.Count > 0
                                ? valores.Min()
                                : decimal.Zero,
                        "max" =>
                            valores.Count > 0
                                ? valores.Max()
                                : decimal.Zero,
                        _ =>
                            valores.Sum()
                    };

                // Each record carries the aggregate under both the value column name and 'Valor',
                // which is one key when the column is named Valor, plus the group's row count.
                var registro =
                    new Dictionary<string, object>(
                        StringComparer.OrdinalIgnoreCase)
                    {
                        [campoValor] = valorAgregado,
                        ["Valor"] = valorAgregado,
                        ["QuantidadeLinhas"] =
                            grupo.Count()
                    };

                if (!string.IsNullOrWhiteSpace(
                    campoGrupo))
                {
                    registro[campoGrupo] =
                        grupo.Key;
                }

                // When granularity is set, the group key is also written as 'Periodo'. If a
                // grouping column exists too, that key is the column value, because the column
                // takes precedence in the key selector.
                if (!string.IsNullOrWhiteSpace(
                    granularidade))
                {
                    registro["Periodo"] =
                        grupo.Key;
                }

                resultado.Add(registro);
            }

            return resultado;
        }
        
        private bool EhSugestaoCompras(
            AgenteConfig agente)
        {
            return
                string.Equals(
                    agente.Calculo?.Tipo,
                    "SugestaoCompras",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    agente.Campo1?.Trim(),
                    "@@SugestaoCompra",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    agente.Campo1?.Trim(),
                    "@SugestaoCompra",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns sales rows into one record per product for the purchase-suggestion rule. Rows are
        /// grouped by code, or by description when the code is blank. Quantities sold are summed
        /// within a window of recent days, and the other mapped measures take their maximum over
        /// the product's rows. CalcularSugestaoCompras then derives coverage, situation and the
        /// suggested quantity.
        /// </summary>
        private List<Dictionary<string, object>> AgregarSugestaoCompras(
            DataTable dt,
            AgenteConfig agente)
        {
            var calculo =
                agente.Calculo
                ?? throw new Exception(
                    "A configuração de cálculo da Sugestão de Compras não foi recebida.");

            string campoData =
                ObterCampoMapeado(calculo, "DataVenda");
            string campoCodigo =
                ObterCampoMapeado(calculo, "Codigo");
            string campoDescricao =
                ObterCampoMapeado(calculo, "Descricao");

            // The sale date and the description must be mapped to existing columns; the code is
            // optional.
            if (string.IsNullOrWhiteSpace(campoData)
                || !dt.Columns.Contains(campoData))
            {
                throw new Exception(
                    "Vincule o campo Data da venda no Wizard " +
                    "antes de executar o agente.");
            }

            if (string.IsNullOrWhiteSpace(campoDescricao)
                || !dt.Columns.Contains(campoDescricao))
            {
                throw new Exception(
                    "O campo Descrição do produto não está " +
                    "disponível na query.");
            }

            // The window defaults to 180 days when the parameter is missing or not positive.
            // CalcularSugestaoCompras applies the same default when it computes daily consumption,
            // so the two must stay in sync.
            int dias =
                calculo.Parametros?.PeriodoVendasDias > 0
                    ? calculo.Parametros.PeriodoVendasDias
                    : 180;

            var linhas =
                dt.AsEnumerable()
                    .ToList();

            var datas = linhas
                .Select(row =>
                    TentarData(
                        ValorLinha(row, campoData),
                        out var data)
                            ? (DateTime?)data
                            : null)
                .Where(data => data.HasValue)
                .Select(data => data!.Value)
                .ToList();

            // The parsed dates serve only this check: a table with no parsable sale date at all is
            // rejected.
            if (datas.Count == 0)
            {
                throw new Exception(
                    "O campo '" + campoData +
                    "' não contém datas válidas.");
            }

            var dataReferencia =
                DateTime.Today;

            // The window covers dias calendar days ending today. With 180 it starts 179 days ago
            // and ends before tomorrow, so sales dated at any time today count.
            var dataInicial =
                dataReferencia.AddDays(-(dias - 1));

            var dataFinal =
                dataReferencia.AddDays(1);

            var grupos =
                linhas.GroupBy(
                    row =>
                    {
                        string codigo =
                            Convert.ToString(
                                ValorLinha(
                                    row,
                                    campoCodigo))
                                ?.Trim()
                            ?? "";

                        string descricao =
                            Convert.ToString(
                                ValorLinha(
                                    row,
                                    campoDescricao))
                                ?.Trim()
                            ?? "";

                        // The prefixes keep code keys and description keys apart, so a code equal
                        // to some description never merges the two. 'C:10' and 'c:10' form one
                        // group, because keys ignore case.
                        return string.IsNullOrWhiteSpace(codigo)
                            ? "D:" + descricao
                            : "C:" + codigo;
                    },
                    StringComparer.OrdinalIgnoreCase);

            var resultado =
                new List<Dictionary<string, object>>();

            foreach (var grupo in grupos)
            {
                // Codigo and Descricao take the greatest text among the group's rows and DataVenda
                // the latest parsable date. The window bounds are recorded for display.
                var registro =
                    new Dictionary<string, object>(
                        StringComparer.OrdinalIgnoreCase)
                    {
                        ["Codigo"] =
                            MaximoTexto(
                                grupo,
                                campoCodigo),
                        ["Descricao"] =
                            MaximoTexto(
                                grupo,
                                campoDescricao),
                        ["DataVenda"] =
                            MaximaData(
                                grupo,
                                campoData),
                        ["PeriodoVendasInicio"] =
                            dataInicial,
                        ["PeriodoVendasFim"] =
                            dataReferencia
                    };

                // Only rows whose date parses and falls in the window, from dataInicial up to but
                // not including dataFinal, contribute. An unmapped QtdVendida sums zeros.
                decimal quantidadeVendida =
                    grupo
                        .Where(row =>
                            TentarData(
                                ValorLinha(
                                    row,
                                    campoData),
                                out var data)
                            && data >= dataInicial
                            && data < dataFinal)
                        .Sum(row =>
                            ValorMapeadoDecimal(
                                row,
                                calculo,
                                "QtdVendida"));

                registro["QtdVendida"] =
                    quantidadeVendida;

                // These measures take the maximum over the product's rows, so stock 5 on one row
                // and 8 on another gives 8. Unmapped measures are 0.
                string[] destinosMaximos =
                {
                    "EstoqueAtual",
                    "QtdCompraAberto",
                    "DiasDesejados",
                    "LeadTime",
                    "QtdMinima",
                    "CustoUnitario"
                };

                foreach (var destino in destinosMaximos)
                {
                    registro[destino] =
                        grupo.Max(row =>
                            ValorMapeadoDecimal(
                                row,
                                calculo,
                                destino));
                }

                resultado.Add(
                    CalcularSugestaoCompras(
                        registro,
                        agente));
            }

            return resultado;
        }

        /// <summary>
        /// Computes the purchase-suggestion metrics for one product record and writes them back
        /// into it. Example: stock 40, open purchases 10, 360 sold in 180 days, no desired days
        /// (default 30) and lead time 7. Consumption is 2 per day, available stock 50 and coverage
        /// 25 days, so the situation is 'Comprar'. Required stock is 2 × 37 = 74, the suggestion is
        /// 74 − 50 = 24, and the risk is 1 − 25/30, about 16.7%.
        /// </summary>
        private Dictionary<string, object>
            CalcularSugestaoCompras(
                Dictionary<string, object> registro,
                AgenteConfig agente)
        {
            var calculo =
                agente.Calculo
                ?? new CalculoAgenteConfig();

            decimal estoqueAtual =
                ValorRegistroDecimal(
                    registro,
                    "EstoqueAtual");

            decimal qtdVendida =
                ValorRegistroDecimal(
                    registro,
                    "QtdVendida");

            decimal qtdCompraAberto =
                ValorRegistroDecimal(
                    registro,
                    "QtdCompraAberto");

            decimal diasDesejados =
                ValorRegistroDecimal(
                    registro,
                    "DiasDesejados");

            decimal leadTime =
                ValorRegistroDecimal(
                    registro,
                    "LeadTime");

            decimal qtdMinima =
                ValorRegistroDecimal(
                    registro,
                    "QtdMinima");

            decimal custoUnitario =
                ValorRegistroDecimal(
                    registro,
                    "CustoUnitario");

            int periodoVendasDias =
                calculo.Parametros?.PeriodoVendasDias > 0
                    ? calculo.Parametros.PeriodoVendasDias
                    : 180;

            // Desired coverage comes from the product's DiasDesejados, then from the parameter,
            // then defaults to 30 days.
            decimal diasDesejadosPadrao =
                calculo.Parametros?.DiasDesejadosPadrao > 0
                    ? calculo.Parametros.DiasDesejadosPadrao
                    : 30;

            decimal diasDesejadosEfetivo =
                diasDesejados > 0
                    ? diasDesejados
                    : diasDesejadosPadrao;

            decimal consumoDiario =
                periodoVendasDias > 0
                    ? qtdVendida / periodoVendasDias
                    : 0;

            decimal estoqueDisponivel =
                estoqueAtual
                + qtdCompraAberto;

            // With no consumption, coverage is the sentinel 999 days and the risk below is 0.
            decimal coberturaDias =
                consumoDiario > 0
                    ? estoqueDisponivel
                        / consumoDiario
                    : 999;

            // The risk is the shortfall of coverage against desired days, clamped to the range 0
            // to 1. Coverage 15 of 30 gives 0.5, and any coverage above 30 gives 0.
            decimal riscoPct =
                consumoDiario > 0
                && diasDesejadosEfetivo > 0
                    ? Math.Max(
                        0,
                        Math.Min(
                            1,
                            1
                            - coberturaDias
                                / diasDesejadosEfetivo))
                    : 0;

            string situacao;
            string acao;

            // The checks run in order. Zero consumption yields 'Parado' before any coverage test,
            // and coverage under the lead time yields 'Ruptura' before 'Comprar' is considered.
            if (consumoDiario == 0)
            {
                situacao = "Parado";
                acao = "Promover";
            }
            else if (coberturaDias < leadTime)
            {
                situacao = "Ruptura";
                acao = "Comprar";
            }
            else if (coberturaDias < diasDesejadosEfetivo)
            {
                situacao = "Comprar";
                acao = "Comprar";
            }
            else if (coberturaDias >
                diasDesejadosEfetivo
                * new decimal(120, 0, 0, false, 2))
            {
                // Reached when coverage exceeds the desired days times 1.20, the value of the
                // decimal built with scale 2; for example, above 36 days when 30 are desired.
                situacao = "Excesso";
                acao = "Reduzir";
            }
            else
            {
                situacao = "OK";
                acao = "Manter";
            }

            // A positive minimum quantity overrides the situation. Stock below it forces
            // 'Comprar', even for a product with no sales.
            if (qtdMinima > 0 && estoqueAtual < qtdMinima)
            {
                situacao = "Comprar";
                acao = "Comprar";
            }

            // Needed stock covers the desired days plus the lead time at current consumption, and
            // never falls below the minimum quantity.
            decimal estoqueNecessario =
                consumoDiario
                * (diasDesejadosEfetivo + leadTime);

            estoqueNecessario =
                Math.Max(
                    qtdMinima,
                    estoqueNecessario);

            decimal sugestaoCompra = 0;

            // A suggestion is produced only for 'Comprar' and 'Ruptura', and it never goes
            // negative. A stopped product with minimum 20, stock 5 and nothing on order gets 20 −
            // 5 = 15.
            if (situacao == "Comprar"
                || situacao == "Ruptura")
            {
                sugestaoCompra =
                    Math.Max(
                        0,
                        estoqueNecessario
                        - estoqueDisponivel);
            }

            registro["EstoqueAtual"] =
                estoqueAtual;
            registro["QtdVendida"] =
                qtdVendida;
            registro["QtdCompraAberto"] =
                qtdCompraAberto;
            registro["DiasDesejadosEfetivo"] =
                diasDesejadosEfetivo;
            registro["LeadTime"] =
                leadTime;
            registro["QtdMinima"] =
                qtdMinima;
            registro["CustoUnitario"] =
                custoUnitario;

            registro["ConsumoDiario"] =
                consumoDiario;
            registro["EstoqueDisponivel"] =
                estoqueDisponivel;
            registro["EstoqueNecessario"] =
                estoqueNecessario;
            registro["CoberturaDias"] =
                coberturaDias;

            // The suggestion is stored under three names, so an agent whose Campo1 is either
            // marker finds it when AvaliarAgentes looks up Campo1.
            registro["SugestaoCompra"] =
                sugestaoCompra;
            registro["@SugestaoCompra"] =
                sugestaoCompra;
            registro["@@SugestaoCompra"] =
                sugestaoCompra;
            registro["ValorSugestaoCompra"] =
                sugestaoCompra * custoUnitario;

            registro["Situacao"] =
                situacao;
            registro["Acao"] =
                acao;
            // Stored as a percentage from 0 to 100.
            registro["RiscoPct"] =
                riscoPct * 100;

            return registro;
        }

        /// <summary>
        /// Reads a record value as a decimal; a missing key or a non-numeric value gives 0.
        /// </summary>
        private decimal ValorRegistroDecimal(
            IReadOnlyDictionary<string, object> registro,
            string campo)
        {
            return registro.TryGetValue(
                campo,
                out var valor)
                && TentarDecimal(
                    valor,
                    out decimal numero)
                    ? numero
                    : 0;
        }

        /// <summary>
        /// Reads the row's value in the column mapped for destino. An unmapped destino gives a
        /// blank column name, ValorLinha returns null and the result is 0.
        /// </summary>
        private decimal ValorMapeadoDecimal(
            DataRow row,
            CalculoAgenteConfig calculo,
            string destino)
        {
            string campo =
                ObterCampoMapeado(
                    calculo,
                    destino);

            object valor =
                ValorLinha(row, campo);

            return TentarDecimal(
                valor,
                out decimal numero)
                    ? numero
                    : 0;
        }

        /// <summary>
        /// Returns the greatest non-blank value by ordinal order ignoring case, so 'abc' beats
        /// 'ABa'. The result is '' when the column name is blank or every value is blank.
        /// </summary>
        private string MaximoTexto(
            IEnumerable<DataRow> linhas,
            string campo)
        {
            if (string.IsNullOrWhiteSpace(campo))
                return "";

            return linhas
                .Select(row =>
                    Convert.ToString(
                        ValorLinha(row, campo))
                        ?.Trim()
                    ?? "")
                .Where(valor =>
                    !string.IsNullOrWhiteSpace(valor))
                .OrderByDescending(
                    valor => valor,
                    StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault()
                ?? "";
        }

        /// <summary>
        /// Returns the latest parsable date among the rows, or null when none parses.
        /// </summary>
        private DateTime? MaximaData(
            IEnumerable<DataRow> linhas,
            string campo)
        {
            var datas = linhas
                .Select(row =>
                    TentarData(
                        ValorLinha(row, campo),
                        out var data)
                            ? (DateTime?)data
                            : null)
                .Where(data => data.HasValue)
                .Select(data => data!.Value)
                .ToList();

            return datas.Count > 0
                ? datas.Max()
                : (DateTime?)null;
        }

        /// <summary>
        /// Finds the mapping entry by key, ignoring case. A missing key gives the default pair,
        /// whose null Value becomes ''.
        /// </summary>
        private string ObterCampoMapeado(
            CalculoAgenteConfig calculo,
            string destino)
        {
            return calculo.Mapeamento
                .FirstOrDefault(item =>
                    string.Equals(
                        item.Key,
                        destino,
                        StringComparison.OrdinalIgnoreCase))
                .Value
                ?? "";
        }
        
        /// <summary>
        /// Compares two values with an operator, trying a numeric comparison first, then dates,
        /// then case-insensitive text. 'contains' is a case-insensitive substring test on the two
        /// texts. Operators other than &gt;, &gt;=, &lt;, &lt;=, != and contains, including '=' and
        /// '==', mean equality.
        /// </summary>
        private bool Comparar(object esquerda, string operador, object direita)
        {
            // A null operator means equality.
            operador = operador?.Trim() ?? "=";

            if (string.Equals(operador, "contains", StringComparison.OrdinalIgnoreCase))
            {
                string textoEsquerda =
                    Convert.ToString(esquerda) ?? "";

                string textoDireita =
                    Convert.ToString(direita) ?? "";

                return textoEsquerda.Contains(
                    textoDireita,
                    StringComparison.OrdinalIgnoreCase);
            }

            // Numbers are tried before dates, so '10' > '9' is true numerically even though '10'
            // sorts before '9' as text.
            if (TentarDecimal(esquerda, out var numeroEsquerda) &&
                TentarDecimal(direita, out var numeroDireita))
            {
                return operador switch
                {
                    ">" => numeroEsquerda > numeroDireita,
                    ">=" => numeroEsquerda >= numeroDireita,
                    "<" => numeroEsquerda < numeroDireita,
                    "<=" => numeroEsquerda <= numeroDireita,
                    "!=" => numeroEsquerda != numeroDireita,
                    _ => numeroEsquerda == numeroDireita
                };
            }

            if (TentarData(esquerda, out var dataEsquerda) &&
                TentarData(direita, out var dataDireita))
            {
                int comparacaoData =
                    DateTime.Compare(dataEsquerda, dataDireita);

                return operador switch
                {
                    ">" => comparacaoData > 0,
                    ">=" => comparacaoData >= 0,
                    "<" => comparacaoData < 0,
                    "<=" => comparacaoData <= 0,
                    "!=" => comparacaoData != 0,
                    _ => comparacaoData == 0
                };
            }

            // The fallback is an ordinal comparison ignoring case after trimming. Two nulls
            // compare as empty strings and are therefore equal.
            string texto1 =
                Convert.ToString(esquerda)?.Trim() ?? "";

            string texto2 =
                Convert.ToString(direita)?.Trim() ?? "";

            int comparacao =
                string.Compare(
                    texto1,
                    texto2,
                    StringComparison.OrdinalIgnoreCase);

            return operador switch
            {
                ">" => comparacao > 0,
                ">=" => comparacao >= 0,
                "<" => comparacao < 0,
                "<=" => comparacao <= 0,
                "!=" => comparacao != 0,
                _ => comparacao == 0
            };
        }

        /// <summary>
        /// Returns the template agents of a segment that can run on the given fields. A template
        /// survives when its Campo1 is among the fields and, for field-to-field rules, its Campo2
        /// is too; manual-value rules need only Campo1. An unknown segment, or 'Personalizado',
        /// yields no suggestions.
        /// </summary>
        private List<AgenteConfig> CriarSugestoes(
            string segmento,
            List<string> campos)
        {
            segmento = (segmento ?? "").Trim();

            // Segment keys ignore case but not accents, so 'producao' matches while 'Produção'
            // does not.
            var modelos = new Dictionary<string, List<AgenteConfig>>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["Comercial"] = new List<AgenteConfig>
                {
                    Sugestao("Meta não atingida", "Venda", "<", "Meta", "Atenção: #Vendedor# está abaixo da meta."),
                    SugestaoValor("Margem crítica", "Margem", "<", "10", "Margem crítica para #Produto#."),
                    SugestaoValor("Cliente sem compra", "DiasSemCompra", ">", "30", "Cliente #Cliente# está há mais de 30 dias sem comprar."),
                },
                ["Financeiro"] = new List<AgenteConfig>
                {
                    SugestaoValor("Título vencido", "DiasVencido", ">", "0", "Título #Titulo# está vencido."),
                    Sugestao("Saldo abaixo do mínimo", "Saldo", "<", "SaldoMinimo", "Saldo abaixo do mínimo."),
                    SugestaoValor("Inadimplência elevada", "PercentualInadimplencia", ">", "5", "Inadimplência acima do limite."),
                },
                ["Estoque"] = new List<AgenteConfig>
                {
                    Sugestao("Estoque abaixo do mínimo", "EstoqueAtual", "<", "EstoqueMinimo", "#Produto# está abaixo do estoque mínimo."),
                    SugestaoValor("Validade próxima", "DiasEstoque", "<", "15", "#Produto# está próximo do vencimento."),
                    SugestaoValor("Divergência no recebimento", "ItensDivergentes", ">", "0", "Há divergência no recebimento."),
                    SugestaoValor("Expedição pendente", "PedidosSeparacao", ">", "0", "Existem pedidos pendentes de expedição."),
                    SugestaoValor("Baixo giro de estoque", "DiasEstoque", ">", "90", "#Produto# apresenta baixo giro."),
                },
                ["Producao"] = new List<AgenteConfig>
                {
                    Sugestao("Produção abaixo da meta", "Produzido", "<", "MetaProducao", "Produção abaixo da meta."),
                    SugestaoValor("Perda acima do limite", "PercentualPerda", ">", "3", "Perda acima do limite permitido."),
                    SugestaoValor("Ordem atrasada", "DiasAtraso", ">", "0", "Ordem #Ordem# está atrasada."),
                },
                ["RH"] = new List<AgenteConfig>
                {
                    SugestaoValor("Horas extras elevadas", "HorasExtras", ">", "20", "Horas extras elevadas para #Colaborador#."),
                    SugestaoValor("Ausências recorrentes", "Faltas", ">", "2", "Ausências recorrentes identificadas."),
                    SugestaoValor("Documento próximo do vencimento", "DiasValidade", "<", "30", "Documento próximo do vencimento."),
                },
                ["Personalizado"] = new List<AgenteConfig>()
            };

            if (!modelos.TryGetValue(segmento, out var sugestoes))
                return new List<AgenteConfig>();

            var setCampos = new HashSet<string>(
                campos,
                StringComparer.OrdinalIgnoreCase);

            // Example: segment 'Estoque' with fields EstoqueAtual, EstoqueMinimo and DiasEstoque
            // returns 'Estoque abaixo do mínimo', 'Validade próxima' and 'Baixo giro de estoque'.
            return sugestoes.Where(a =>
                setCampos.Contains(a.Campo1) &&
                (
                    string.Equals(
                        a.TipoComparacao,
                        "valor",
                        StringComparison.OrdinalIgnoreCase)
                    || setCampos.Contains(a.Campo2)
                )
            ).ToList();
        }

        /// <summary>
        /// Builds a field-to-field template with a new 32-digit hex id ('N' format), HTML output,
        /// manual frequency and active state.
        /// </summary>
        private AgenteConfig Sugestao(
            string nome,
            string campo1,
            string operador,
            string campo2,
            string mensagem)
        {
            return new AgenteConfig
            {
                Id = Guid.NewGuid().ToString("N"),
                Nome = nome,
                Campo1 = campo1,
                Operador = operador,
                TipoComparacao = "campo",
                Campo2 = campo2,
                Mensagem = mensagem,
                Saida = "html",
                Frequencia = "manual",
                Ativo = true
            };
        }

        /// <summary>
        /// Works like Sugestao but compares Campo1 against the fixed text valor.
        /// </summary>
        private AgenteConfig SugestaoValor(
            string nome,
            string campo1,
            string operador,
            string valor,
            string mensagem)
        {
            return new AgenteConfig
            {
                Id = Guid.NewGuid().ToString("N"),
                Nome = nome,
                Campo1 = campo1,
                Operador = operador,
                TipoComparacao = "valor",
                Valor = valor,
                Mensagem = mensagem,
                Saida = "html",
                Frequencia = "manual",
                Ativo = true
            };
        }

        private string CriarCron(AgenteConfig agente)
        {
            string frequencia =
                (agente.Frequencia ?? "manual").Trim().ToLowerInvariant();

            if (frequencia == "minutos")
            {
                int minutos = NumeroPositivo(agente.Intervalo, 15);
                return $"*/{minutos} * * * *";
            }

            if (frequencia == "horas")
            {
                int horas = NumeroPositivo(agente.Intervalo, 1);
                return $"0 */{horas} * * *";
            }

            // For example, Intervalo '07:30' with days 'seg' and 'qua' gives '30 7 * * 1,3'. An
            // unparsable time defaults to 08:00.
            if (frequencia == "diario")
            {
                var hora =
                    TimeSpan.TryParse(agente.Intervalo, out var h)
                        ? h
                        : new TimeSpan(8, 0, 0);

                string dias = DiasSemanaCron(agente.DiasSemana);

                return $"{hora.Minutes} {hora.Hours} * * {dias}";
            }

            throw new Exception(
                "Frequência inválida para o agente '" +
                agente.Nome + "'.");
        }

        /// <summary>
        /// Turns the agent's selected weekdays into the day-of-week field of a cron expression
        /// (0 = domingo ... 6 = sábado). Days may come as numbers or as Portuguese/English names;
        /// no valid day means every day ("*").
        /// </summary>
        private static string DiasSemanaCron(List<string> diasSemana)
        {
            // Both lookup tables are index-aligned with the cron day numbers, so index 0 is Sunday
            // in each language.
            var nomes = new[] { "dom", "seg", "ter", "qua", "qui", "sex", "sab" };
            var ingles = new[] { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };
            var dias = new SortedSet<int>();

            foreach (var item in diasSemana ?? new List<string>())
            {
                // Only 'á' and 'ç' are folded, after lower-casing. That is enough for 'Sábado' and
                // 'terça' to reach 'sab' and 'ter'.
                var dia = (item ?? "").Trim().ToLowerInvariant()
                    .Replace("á", "a").Replace("ç", "c");
                if (dia.Length == 0)
                    continue;

                if (int.TryParse(dia, out var numero))
                {
                    // Cron accepts 7 as Sunday, and it is mapped to 0 so the set never holds both.
                    // Numbers outside 0 to 6 are ignored.
                    if (numero == 7) numero = 0;
                    if (numero >= 0 && numero <= 6) dias.Add(numero);
                    continue;
                }

                // Names match by their first three letters, Portuguese first and then English, so
                // 'quarta' and 'wednesday' both give 3.
                var prefixo = dia.Length >= 3 ? dia.Substring(0, 3) : dia;
                var indice = Array.IndexOf(nomes, prefixo);
                if (indice < 0) indice = Array.IndexOf(ingles, prefixo);
                if (indice >= 0) dias.Add(indice);
            }

            // The SortedSet removes duplicates and keeps the days in order. A set holding all
            // seven days collapses to '*'.
            return dias.Count == 0 || dias.Count == 7
                ? "*"
                : string.Join(",", dias);
        }

        /// <summary>
        /// Builds a standalone HTML report. It has a header with module, company and run time,
        /// three KPIs (units analysed, agents run, agents triggered) and each agent's HTML
        /// fragment. Module and company are HTML-encoded here, and the fragments are inserted as
        /// they are, having been encoded when they were built.
        /// </summary>
        private string MontarHtmlExportacao(
            string modulo,
            string empresa,
            int totalLinhas,
            List<ResultadoAgente> resultados)
        {
            int totalAnalisado =
                resultados.Sum(r => r.QuantidadeAnalisada);

            bool usarProdutos =
                resultados.Any(r =>
                    string.Equals(
                        r.UnidadeAnalise,
                        "produtos",
                        StringComparison.OrdinalIgnoreCase));

            // The first KPI is labelled for products when any result analysed products, and for
            // lines otherwise, even if the results mix units.
            string tituloResumo =
                usarProdutos
                    ? "Produtos analisados"
                    : "Linhas analisadas";

            string agentesHtml = string.Join(
                Environment.NewLine,
                resultados.Select(r => r.Html));

            // Doubled braces produce literal CSS braces in the interpolated string.
            return $@"<!DOCTYPE html>
<html lang=""pt-BR"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>Agentes - {Html(modulo)}</title>
<style>
body{{margin:0;background:#f3f5f7;color:#172033;font-family:Arial,sans-serif}}
.wrap{{max-width:1100px;margin:30px auto;padding:0 18px}}
.hero{{padding:22px;border-radius:14px;background:#455f69;color:white}}
.hero h1{{margin:0 0 6px;font-size:24px}}
.hero p{{margin:0;color:rgba(255,255,255,.72);font-size:12px}}
.summary{{display:grid;grid-template-columns:repeat(3,1fr);gap:12px;margin:16px 0}}
.kpi{{padding:14px;background:white;border:1px solid #dde3e8;border-radius:11px}}
.kpi span{{display:block;color:#667085;font-size:10px;text-transform:uppercase}}
.kpi strong{{display:block;margin-top:5px;font-size:20px}}
.agent{{padding:16px;margin-bottom:11px;background:white;border:1px solid #dde3e8;border-left:5px solid #41803b;border-radius:11px}}
.agent.alert{{border-left-color:#b7791f}}
.agent h3{{margin:0;font-size:15px}}
.meta{{margin-top:4px;color:#667085;font-size:11px}}
.message{{margin-top:10px;line-height:1.55;font-size:12px}}
table{{width:100%;margin-top:12px;border-collapse:collapse;font-size:11px}}
th,td{{padding:8px;border-bottom:1px solid #edf0f2;text-align:left}}
th{{background:#f8fafc}}
@@media(max-width:700px){{.summary{{grid-template-columns:1fr}}}}
</style>
</head>
<body>
<div class=""wrap"">
    <div class=""hero"">
        <h1>Agentes de monitoramento</h1>
        <p>Projeto: {Html(
            modulo)} · Empresa: {Html(
            empresa)} · Executado em {DateTime.Now:dd/MM/yyyy HH:mm:ss}</p>
    </div>

    <div class=""summary"">
        <div class=""kpi""><span>{tituloResumo}</span><strong>{totalAnalisado}</strong></div>
        <div class=""kpi""><span>Agentes executados</span><strong>{resultados.Count}</strong></div>
        <div class=""kpi""><span>Agentes acionados</span><strong>{resultados.Count(x => x.Acionado)}</strong></div>
    </div>

    {agentesHtml}
</div>
</body>
</html>";
        }

        /// <summary>
        /// Renders one agent's result card, which gets the 'alert' class when there are matches.
        /// Purchase-suggestion agents show no message paragraph. Matches become a table of at most
        /// 100 rows and 12 columns, whose columns are the keys in first-seen order, without
        /// '_mensagem'. Every header and cell is HTML-encoded, and a key missing from a row shows
        /// as empty.
        /// </summary>
        private string MontarHtmlResultadoAgente(
            AgenteConfig agente,
            List<Dictionary<string, object>> ocorrencias)
        {
            string css = ocorrencias.Count > 0
                ? "agent alert"
                : "agent";

            string tabela = "";
            string mensagemAgente =
                EhSugestaoCompras(agente)
                    ? ""
                    : @"
    <div class=""message"">
        " +
            (ocorrencias.Count > 0
                ? Html(ocorrencias[0].GetValueOrDefault("_mensagem"))
                : "Nenhuma ocorrência encontrada.") +
            @"
    </div>";

            if (ocorrencias.Count > 0)
            {
                var colunas = ocorrencias
                    .SelectMany(x => x.Keys)
                    .Where(x => x != "_mensagem")
                    .Distinct(
                        StringComparer.OrdinalIgnoreCase)
                    .Take(12)
                    .ToList();

                string cabecalho = string.Join(
                    "",
                    colunas.Select(c => "<th>" + Html(c) + "</th>"));

                string linhas = string.Join(
                    "",
                    ocorrencias.Take(100).Select(row =>
                        "<tr>" +
                        string.Join(
                            "",
                            colunas.Select(c =>
                                "<td>" +
                                Html(row.GetValueOrDefault(c)) +
                                "</td>")) +
                        "</tr>"));

                tabela =
                    $"<table><thead><tr>{cabecalho}</tr></thead><tbody>{linhas}</tbody></table>";
            }

            // The header line shows the rule text from DescreverRegra and the match count.
            return $@"
<div class=""{css}"">
    <h3>{Html(agente.Nome)}</h3>
    <div class=""meta"">
        {Html(DescreverRegra(agente))} ·
        {ocorrencias.Count} ocorrência(s)
    </div>
    {mensagemAgente}
    {tabela}
</div>";
        }
        
        /// <summary>
        /// Returns '' for an acceptable query and a Portuguese error message otherwise. After
        /// strings and comments are masked, leading 'SET NOCOUNT ON/OFF' statements are dropped and
        /// exactly one statement must remain. It must start with SELECT, WITH, CALL or EXEC
        /// followed by whitespace, and no write or schema keyword may appear outside comments.
        /// </summary>
        private string ValidarQuerySomenteLeitura(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return "Informe a consulta da fonte de dados.";

            var (sqlVisivel, sqlSemComentariosLiterais) =
                PrepararSqlParaValidacao(query);

            // The split on ';' uses the masked text, so a semicolon inside a string or comment
            // does not create an extra statement. SELECT ';' counts as one statement.
            var instrucoes =
                sqlVisivel.Split(';')
                    .Select(instrução => instrução.Trim())
                    .Where(instrução =>
                        !string.IsNullOrWhiteSpace(instrução))
                    .ToList();

            // Only SET NOCOUNT statements at the front are skipped, so 'SELECT 1; SET NOCOUNT ON'
            // still counts as two statements.
            while (instrucoes.Count > 0
                && Regex.IsMatch(
                    instrucoes[0],
                    @"^SET\s+NOCOUNT\s+(ON|OFF)$",
                    RegexOptions.IgnoreCase))
            {
                instrucoes.RemoveAt(0);
            }

            if (instrucoes.Count == 0)
            {
                return "Informe uma consulta " +
                    "SELECT, WITH, CALL ou EXEC.";
            }

            if (instrucoes.Count > 1)
            {
                return "É permitida somente " +
                    "uma consulta por fonte de dados " +
                    "(SET NOCOUNT é aceito).";
            }

            string consulta = instrucoes[0];

            // Newlines and tabs become spaces and the text is upper-cased, so 'select' followed by
            // a newline and '*' passes as 'SELECT *'. 'SELECT*' without a space does not start
            // with 'SELECT ' and is rejected.
            string texto =
                " " + consulta
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Replace("\t", " ")
                    .ToUpperInvariant() + " ";

            if (!texto.TrimStart().StartsWith("SELECT ")
                && !texto.TrimStart().StartsWith("WITH ")
                && !texto.TrimStart().StartsWith("CALL ")
                && !texto.TrimStart().StartsWith("EXEC "))
            {
                return "A consulta deve iniciar com SELECT, " +
                    "WITH, CALL ou EXEC.";
            }

            // The keyword search runs on the copy with only comments removed, so keywords inside
            // string literals or quoted identifiers still count; SELECT 'DELETE' is rejected. Word
            // boundaries keep names such as CREATED_AT or UPDATE_DATE from matching. EXEC alone is
            // not in the list, but EXECUTE is.
            var proibido =
                Regex.Match(
                    " " + sqlSemComentariosLiterais.ToUpperInvariant() + " ",
                    @"\b(INSERT|UPDATE|DELETE|DROP|ALTER|CREATE|TRUNCATE|MERGE|EXECUTE|GRANT|REVOKE|VACUUM|ATTACH|DETACH)\b",
                    RegexOptions.IgnoreCase);

            if (proibido.Success)
            {
                return "A consulta contém um comando não permitido: " +
                    proibido.Value.ToUpperInvariant();
            }

            return "";
        }

        /// <summary>
        /// Mascara a consulta usando uma máquina de estados explícita:
        /// a primeira cópia sem strings, identificadores delimitados e
        /// comentários; a segunda cópia apenas sem comentários.
        /// </summary>
        private static (
            string SqlVisivel,
            string SqlSemComentariosLiterais)
            PrepararSqlParaValidacao(string query)
        {
            // Blanks one character but keeps CR and LF, so both copies keep the original length
            // and line breaks and stay aligned with it.
            void Mascarar(
                char[] destino,
                int indice)
            {
                if (destino[indice] != '\r'
                    && destino[indice] != '\n')
                {
                    destino[indice] = ' ';
                }
            }

            // The two copies have the same length. 'visivel' loses comments plus the contents of
            // strings and quoted identifiers; 'semLiterais' loses only comments.
            var visivel = query.ToCharArray();
            var semLiterais = query.ToCharArray();

            int estado = EstadoSqlNormal;
            int profundidadeComentario = 0;

            for (int i = 0; i < query.Length; i++)
            {
                char atual = query[i];
                char proximo =
                    i + 1 < query.Length
                        ? query[i + 1]
                        : '\0';

                // A line comment lasts until the next CR or LF, and Mascarar keeps that newline.
                if (estado == EstadoSqlComentarioLinha)
                {
                    Mascarar(visivel, i);
                    Mascarar(semLiterais, i);

                    if (atual == '\r' || atual == '\n')
                    {
                        estado = EstadoSqlNormal;
                    }

                    continue;
                }

                if (estado == EstadoSqlComentarioBloco)
                {
                    Mascarar(visivel, i);
                    Mascarar(semLiterais, i);

                    if (atual == '/' && proximo == '*')
                    {
                        profundidadeComentario++;
                        Mascarar(visivel, i + 1);
                        Mascarar(semLiterais, i + 1);
                        i++;
                    }
                    else if (atual == '*' && proximo == '/')
                    {
                        profundidadeComentario--;
                        Mascarar(visivel, i + 1);
                        Mascarar(semLiterais, i + 1);
                        i++;

                        if (profundidadeComentario == 0)
                        {
                            estado = EstadoSqlNormal;
                        }
                    }

                    continue;
                }

                // Inside a string or quoted identifier only 'visivel' is masked, delimiters
                // included, so 'semLiterais' keeps the literal text.
                if (estado != EstadoSqlNormal)
                {
                    Mascarar(visivel, i);

                    // In single-quoted, double-quoted and backtick-quoted text, a backslash
                    // escapes the next character, so a backslash followed by a quote does not
                    // close the literal. Bracketed identifiers have no backslash escape.
                    if (atual == '\\'
                        && proximo != '\0'
                        && (estado == EstadoSqlTextoSimples
                            || estado == EstadoSqlTextoDuplo
                            || estado == EstadoSqlMysql))
                    {
                        Mascarar(visivel, i + 1);
                        i++;
                        continue;
                    }

                    char delimitador = estado switch
                    {
                        EstadoSqlTextoSimples => '\'',
                        EstadoSqlTextoDuplo => '"',
                        EstadoSqlColchetes => ']',
                        _ => '`'
                    };

                    // A doubled delimiter, such as two apostrophes or ']]', is an escaped
                    // delimiter and stays inside the literal; a single one returns to the normal
                    // state.
                    if (atual == delimitador)
                    {
                        if (proximo == delimitador)
                        {
                            Mascarar(visivel, i + 1);
                            i++;
                        }
                        else
                        {
                            estado = EstadoSqlNormal;
                        }
                    }

                    continue;
                }

                if (atual == '-' && proximo == '-')
                {
                    estado = EstadoSqlComentarioLinha;

                    Mascarar(visivel, i);
                    Mascarar(semLiterais, i);
                    Mascarar(visivel, i + 1);
                    Mascarar(semLiterais, i + 1);

                    i++;
                }
                else if (atual == '/' && proximo == '*')
                {
                    estado = EstadoSqlComentarioBloco;
                    profundidadeComentario = 1;

                    Mascarar(visivel, i);
                    Mascarar(semLiterais, i);
                    Mascarar(visivel, i + 1);
                    Mascarar(semLiterais, i + 1);

                    i++;
                }
                else if (atual == '\'')
                {
                    // Opening quotes and brackets are masked only in 'visivel'. A literal still
                    // open at the end of the text stays masked through to the end.
                    estado = EstadoSqlTextoSimples;
                    Mascarar(visivel, i);
                }
                else if (atual == '"')
                {
                    estado = EstadoSqlTextoDuplo;
                    Mascarar(visivel, i);
                }
                else if (atual == '[')
                {
                    estado = EstadoSqlColchetes;
                    Mascarar(visivel, i);
                }
                else if (atual == '`')
                {
                    estado = EstadoSqlMysql;
                    Mascarar(visivel, i);
                }
            }

            return (
                new string(visivel),
                new string(semLiterais));
        }

        /// <summary>
        /// Converts at most limite rows, in table order, to dictionaries.
        /// </summary>
        private List<Dictionary<string, object>> DataTableParaLista(
            DataTable dt,
            int limite)
        {
            return dt.AsEnumerable()
                .Take(limite)
                .Select(row => LinhaParaDictionary(row))
                .ToList();
        }

        /// <summary>
        /// Keys ignore case and DBNull becomes null, so JSON output shows null and lookups work
        /// with any spelling of a column name.
        /// </summary>
        private Dictionary<string, object> LinhaParaDictionary(DataRow row)
        {
            var dict = new Dictionary<string, object>(
                StringComparer.OrdinalIgnoreCase);

            foreach (DataColumn col in row.Table.Columns)
            {
                object valor = row[col];

                dict[col.ColumnName] =
                    valor == DBNull.Value ? null : valor;
            }

            return dict;
        }

        /// <summary>
        /// Returns null for a blank name, a column not in the table or a DBNull cell, so callers
        /// may pass unmapped names freely.
        /// </summary>
        private object ValorLinha(DataRow row, string campo)
        {
            if (string.IsNullOrWhiteSpace(campo))
                return null;

            if (!row.Table.Columns.Contains(campo))
                return null;

            object valor = row[campo];

            return valor == DBNull.Value ? null : valor;
        }

        /// <summary>
        /// Replaces each '#Key#' token, ignoring case, with the record's value formatted in the
        /// current culture. '#Produto# abaixo' with Produto 'X' becomes 'X abaixo'. Tokens with no
        /// matching key stay as written, and null values become empty.
        /// </summary>
        private string SubstituirCampos(
            string mensagem,
            IReadOnlyDictionary<string, object> registro)
        {
            string texto = mensagem ?? "";

            foreach (var item in registro)
            {
                texto = texto.Replace(
                    "#" + item.Key + "#",
                    Convert.ToString(
                        item.Value,
                        System.Globalization.CultureInfo.CurrentCulture)
                        ?? "",
                    StringComparison.OrdinalIgnoreCase);
            }

            return texto;
        }

        /// <summary>
        /// Produces a readable rule such as 'Margem &lt; 10'. The right side is Campo2 only for
        /// 'campo' comparisons and the manual value otherwise.
        /// </summary>
        private string DescreverRegra(AgenteConfig agente)
        {
            string destino =
                string.Equals(
                    agente.TipoComparacao,
                    "campo",
                    StringComparison.OrdinalIgnoreCase)
                    ? agente.Campo2
                    : agente.Valor;

            return
                $"{agente.Campo1} {agente.Operador} {destino}";
        }

        /// <summary>
        /// Converts a value to decimal. A decimal passes through, and the common numeric types go
        /// through their invariant text. Anything else is trimmed and parsed first with pt-BR rules
        /// (comma decimal) and then with invariant rules (dot decimal), without thousands
        /// separators. So '12,5' and '12.5' both give 12.5, while '1.234,56' fails both attempts.
        /// Null fails.
        /// </summary>
        private bool TentarDecimal(object valor, out decimal numero)
        {
            if (valor is decimal numeroDecimal)
            {
                numero = numeroDecimal;
                return true;
            }

            if (valor is int || valor is long || valor is short ||
                valor is byte || valor is double || valor is float)
            {
                return decimal.TryParse(
                    Convert.ToString(
                        valor,
                        System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out numero);
            }

            string texto =
                Convert.ToString(valor)?.Trim() ?? "";

            return decimal.TryParse(
                texto,
                System.Globalization.NumberStyles.Float,
                new System.Globalization.CultureInfo("pt-BR"),
                out numero)
                ||
                decimal.TryParse(
                    texto,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out numero);
        }

        /// <summary>
        /// Converts a value to DateTime. A DateTime passes through; other values are parsed as
        /// text, first with pt-BR rules (day before month) and then with invariant rules. An
        /// ambiguous 'a/b/yyyy' is therefore read day-first. Null or blank input fails.
        /// </summary>
        private bool TentarData(object valor, out DateTime data)
        {
            if (valor is DateTime dataValor)
            {
                data = dataValor;
                return true;
            }

            string texto =
                Convert.ToString(valor)?.Trim() ?? "";

            return DateTime.TryParse(
                texto,
                new System.Globalization.CultureInfo("pt-BR"),
                System.Globalization.DateTimeStyles.None,
                out data)
                ||
                DateTime.TryParse(
                    texto,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out data);
        }

        /// <summary>
        /// Like LerColunaUsuario, returns the first non-blank trimmed value among the candidate
        /// column names, matched ignoring case, or '' when none qualifies.
        /// </summary>
        private string PrimeiroValor(DataRow row, params string[] nomes)
        {
            foreach (var nome in nomes)
            {
                var coluna = row.Table.Columns
                    .Cast<DataColumn>()
                    .FirstOrDefault(c =>
                        string.Equals(
                            c.ColumnName,
                            nome,
                            StringComparison.OrdinalIgnoreCase));

                if (coluna == null)
                    continue;

                string valor =
                    Convert.ToString(row[coluna])?.Trim() ?? "";

                if (!string.IsNullOrWhiteSpace(valor))
                    return valor;
            }

            return "";
        }

        /// <summary>
        /// Fills the user placeholders (#usuario#, {usuario}, #user#, {user}) and, when a password
        /// is given, the password placeholders, all ignoring case. A blank user returns the string
        /// untouched, password placeholders included.
        /// </summary>
        private string AplicarUsuarioSenha(
            string connectionString,
            string usuario,
            string senha)
        {
            if (string.IsNullOrWhiteSpace(usuario))
                return connectionString;

            string resultado = connectionString
                .Replace("#usuario#", usuario, StringComparison.OrdinalIgnoreCase)
                .Replace("{usuario}", usuario, StringComparison.OrdinalIgnoreCase)
                .Replace("#user#", usuario, StringComparison.OrdinalIgnoreCase)
                .Replace("{user}", usuario, StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(senha))
            {
                resultado = resultado
                    .Replace("#senha#", senha, StringComparison.OrdinalIgnoreCase)
                    .Replace("{senha}", senha, StringComparison.OrdinalIgnoreCase)
                    .Replace("#password#", senha, StringComparison.OrdinalIgnoreCase)
                    .Replace("{password}", senha, StringComparison.OrdinalIgnoreCase);
            }

            return resultado;
        }

        /// <summary>
        /// Maps a free-form database type to a canonical name by substring tests after removing
        /// spaces and lower-casing, so 'SQL Server' gives 'sqlserver' and 'Postgres' gives
        /// 'postgresql'. The checks run in order. An unmatched type is returned trimmed and
        /// lower-cased, with its spaces kept.
        /// </summary>
        private string NormalizarTipoBanco(string tipo)
        {
            string normalizado =
                tipo.Trim()
                    .ToLowerInvariant()
                    .Replace(" ", "");

            if (normalizado.Contains("sqlserver")
                || normalizado.Contains("mssql"))
            {
                return "sqlserver";
            }

            if (normalizado.Contains("mysql"))
                return "mysql";

            if (normalizado.Contains("postgres"))
                return "postgresql";

            if (normalizado.Contains("oracle"))
                return "oracle";

            if (normalizado.Contains("firebird"))
                return "firebird";

            if (normalizado.Contains("sqlite"))
                return "sqlite";

            return tipo.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Builds the path under the application root:
        /// empresa/intranet/modulo/agentes/configuracao.json.
        /// </summary>
        private string CaminhoConfiguracao(
            string empresa,
            string modulo)
        {
            return Path.Combine(
                mpathr(),
                empresa,
                "intranet",
                modulo,
                "agentes",
                "configuracao.json");
        }

        /// <summary>
        /// Replaces each character the current platform forbids in file names with '_'; null gives
        /// ''.
        /// </summary>
        private string NormalizarNomeArquivo(string valor)
        {
            string texto = (valor ?? "").Trim();

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                texto = texto.Replace(c, '_');
            }

            return texto;
        }

        /// <summary>
        /// Doubles apostrophes for use inside a single-quoted SQL literal, so "a'b" becomes "a''b";
        /// null gives ''.
        /// </summary>
        private string SqlTexto(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// HTML-encodes the text of any value; null gives ''.
        /// </summary>
        private string Html(object valor)
        {
            return WebUtility.HtmlEncode(
                Convert.ToString(valor) ?? "");
        }

        /// <summary>
        /// Parses a positive integer from text and otherwise returns the default, so '0', '-3' and
        /// 'x' all give padrao.
        /// </summary>
        private int NumeroPositivo(string valor, int padrao)
        {
            return int.TryParse(valor, out int numero) && numero > 0
                ? numero
                : padrao;
        }

        /// <summary>
        /// Takes a field name from a JSON string, or from an object's 'nome' property and then its
        /// 'name' property. Anything else gives ''.
        /// </summary>
        private string ObterNomeCampo(JsonElement campo)
        {
            if (campo.ValueKind == JsonValueKind.String)
                return campo.GetString() ?? "";

            if (campo.ValueKind == JsonValueKind.Object)
            {
                if (campo.TryGetProperty("nome", out var nome))
                    return nome.GetString() ?? "";

                if (campo.TryGetProperty("name", out var name))
                    return name.GetString() ?? "";
            }

            return "";
        }

        // A configuração do agente pode estar gravada como JSON dentro de uma string JSON.
        private static JsonElement RaizJson(string texto)
        {
            // Clone detaches the element from the document, which is disposed when the method
            // returns. Invalid JSON throws, and the callers here catch the exception.
            using var documento = JsonDocument.Parse(texto);
            var raiz = documento.RootElement;

            // A root that is itself a JSON string is parsed again, so a string containing {"a":1}
            // yields that object.
            if (raiz.ValueKind == JsonValueKind.String)
            {
                using var documentoInterno =
                    JsonDocument.Parse(raiz.GetString() ?? "{}");

                return documentoInterno.RootElement.Clone();
            }

            return raiz.Clone();
        }

        /// <summary>
        /// Creates a new options instance on each call, with camelCase names, case-insensitive
        /// reading, optional indentation and null properties left out.
        /// </summary>
        private JsonSerializerOptions JsonOptions(bool identado)
        {
            return new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = identado,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
        }
    }
}
