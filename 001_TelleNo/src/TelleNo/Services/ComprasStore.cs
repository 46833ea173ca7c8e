/*
 * Stores purchase-quote documents in a SQLite table, one row per document, scoped by company and
 * project. The whole document is saved as web-style JSON, with a few columns copied out for
 * listing and ordering. Every public operation opens its own connection through Open, which also
 * creates the table and index if they are missing, and builds its commands through Command, which
 * rejects blank scope values. Criar validates the document, assigns fresh ids and timestamps, and,
 * inside one transaction, refuses products already present in an open document of the same scope.
 * Salvar uses the Versao number as an optimistic lock, so a save succeeds only against the version
 * the caller last read.
 */
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Text.Json;
namespace TelleNo.Services;
/// <summary>
/// Precos maps a supplier Id from the document's Fornecedores to a price; Validar accepts a null
/// value as no price given.
/// </summary>
public sealed class CompraItem { public string Id { get; set; } = ""; public string ProdutoId { get; set; } = ""; public string Produto { get; set; } = ""; public string Categoria { get; set; } = ""; public string Grupo { get; set; } = ""; public decimal Quantidade { get; set; } public Dictionary<string, decimal?> Precos { get; set; } = []; }
public sealed class CompraFornecedor { public string Id { get; set; } = ""; public string Nome { get; set; } = ""; }
public sealed record CompraConflito(string ProdutoId, string Produto, string CotacaoId, string Titulo, string CriadoEm);
/// <summary>
/// Carries every conflict found by EncontrarAbertas, so callers can show which open documents
/// already hold each product.
/// </summary>
public sealed class ComprasEmAbertoException(List<CompraConflito> conflitos) : Exception("Existem produtos em cotações abertas.") { public List<CompraConflito> Conflitos { get; } = conflitos; }
/// <summary>
/// Versao starts at 1 on creation and rises by one on each successful Salvar; a true Fechada keeps
/// the document out of the open-document conflict check.
/// </summary>
public sealed class CompraDocumento { public string Id { get; set; } = ""; public string Titulo { get; set; } = "Sugestão de compras"; public string CriadoEm { get; set; } = ""; public string AtualizadoEm { get; set; } = ""; public int Versao { get; set; } public bool Fechada { get; set; } public List<CompraItem> Itens { get; set; } = []; public List<CompraFornecedor> Fornecedores { get; set; } = []; }
public sealed class ComprasStore(string databasePath)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Runs the idempotent schema script on every call, so a new database file is usable at once;
    /// the caller owns and must dispose the returned connection.
    /// </summary>
    SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, DefaultTimeout = 15 }.ToString()); cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS Compras (
                Id TEXT PRIMARY KEY, Empresa TEXT NOT NULL, Projeto TEXT NOT NULL,
                CriadoEm TEXT NOT NULL, AtualizadoEm TEXT NOT NULL, Usuario TEXT NOT NULL,
                Versao INTEGER NOT NULL, Titulo TEXT NOT NULL, QuantidadeItens INTEGER NOT NULL,
                Documento TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS IX_Compras_Escopo_Data ON Compras(Empresa, Projeto, CriadoEm DESC);
            """; cmd.ExecuteNonQuery(); return cn;
    }
    /// <summary>
    /// Always binds $empresa, $projeto and $id, so SQL built here can rely on those names; id is an
    /// empty string when the query has no id filter.
    /// </summary>
    static SqliteCommand Command(SqliteConnection cn, string sql, string empresa, string projeto, string id = "")
    {
        if (string.IsNullOrWhiteSpace(empresa) || string.IsNullOrWhiteSpace(projeto)) { throw new ArgumentException("Empresa e projeto são obrigatórios."); }
        var cmd = cn.CreateCommand(); cmd.CommandText = sql; cmd.Parameters.AddWithValue("$empresa", empresa); cmd.Parameters.AddWithValue("$projeto", projeto); cmd.Parameters.AddWithValue("$id", id); return cmd;
    }
    public List<object> Listar(string empresa, string projeto, int pagina)
    {
        using var cn = Open();
        using var cmd = Command(cn, "SELECT Id,Titulo,CriadoEm,AtualizadoEm,QuantidadeItens,Versao,Documento FROM Compras" +
            "\nWHERE Empresa=$empresa AND Projeto=$projeto ORDER BY CriadoEm DESC,Id DESC LIMIT 50 OFFSET $offset", empresa, projeto);
        // Pages hold 50 rows: pagina 2 gives offset 100, and a negative page is clamped to 0 and
        // so returns the first page.
        cmd.Parameters.AddWithValue("$offset", Math.Clamp(pagina, 0, 100000) * 50);
        // Fechada exists only inside the JSON, so each row's document is deserialized to read it.
        using var read = cmd.ExecuteReader(); List<object> rows = []; while (read.Read()) rows.Add(new { Id = read.GetString(0), Titulo = read.GetString(1), CriadoEm = read.GetString(2), AtualizadoEm = read.GetString(3), Quantidade = read.GetInt32(4), Versao = read.GetInt32(5), Fechada = JsonSerializer.Deserialize<CompraDocumento>(read.GetString(6), Json)!.Fechada });
        return rows;
    }
    public CompraDocumento? Obter(string empresa, string projeto, string id)
    {
        using var cn = Open();
        using var cmd = Command(cn, "SELECT Documento FROM Compras WHERE Id=$id AND Empresa=$empresa AND Projeto=$projeto", empresa, projeto, id);
        // Returns null when no row matches the id within the given company and project.
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<CompraDocumento>(json, Json) : null;
    }
    public CompraDocumento Criar(string empresa, string projeto, string usuario, CompraDocumento doc, bool permitirDuplicados = false, bool preservarPropostas = false)
    {
        // Validation runs on the incoming document before its ids are replaced, so incoming items
        // still need unique, non-blank ids.
        Validar(doc); doc.Id = Guid.NewGuid().ToString("N"); doc.AtualizadoEm = doc.CriadoEm = DateTimeOffset.UtcNow.ToString("O");
        // Unless preservarPropostas is set, the new document starts with no suppliers, and the
        // loop below also clears every item's prices.
        doc.Versao = 1; doc.Fechada = false; if (!preservarPropostas) doc.Fornecedores.Clear();
        foreach (var item in doc.Itens) { item.Id = Guid.NewGuid().ToString("N"); if (!preservarPropostas) item.Precos.Clear(); }
        // The conflict scan and the insert share one transaction, so both see the same table
        // state.
        using var cn = Open(); using var transaction = cn.BeginTransaction();
        // Throwing here disposes the transaction without a commit, so nothing is inserted.
        if (!permitirDuplicados) { var conflitos = EncontrarAbertas(cn, transaction, empresa, projeto, doc.Itens); if (conflitos.Count > 0) throw new ComprasEmAbertoException(conflitos); }
        using var cmd = Command(cn, "INSERT INTO Compras(Id,Empresa,Projeto,CriadoEm,AtualizadoEm,Usuario,Versao,Titulo,QuantidadeItens,Documento)" +
            "\nVALUES($id,$empresa,$projeto,$criado,$atualizado,$usuario,$versao,$titulo,$count,$doc)", empresa, projeto, doc.Id);
        cmd.Transaction = transaction;
        cmd.Parameters.AddWithValue("$criado", doc.CriadoEm); cmd.Parameters.AddWithValue("$usuario", usuario); Bind(cmd, doc); cmd.ExecuteNonQuery(); transaction.Commit(); return doc;
    }
    /// <summary>
    /// Matches by product id when one is present and otherwise by name, case-insensitively after
    /// trimming: ProdutoId " ab1 " gives "id:AB1", and an empty ProdutoId with Produto "Arroz "
    /// gives "nome:ARROZ".
    /// </summary>
    static string ChaveProduto(CompraItem item) => string.IsNullOrWhiteSpace(item.ProdutoId) ? "nome:" + item.Produto.Trim().ToUpperInvariant() : "id:" + item.ProdutoId.Trim().ToUpperInvariant();
    /// <summary>
    /// Reads every document in the scope, newest first, and for each one that is not closed reports
    /// its items whose key is among the new items' keys, once per key per document.
    /// </summary>
    static List<CompraConflito> EncontrarAbertas(SqliteConnection cn, SqliteTransaction transaction, string empresa, string projeto, List<CompraItem> itens) {
        using var cmd = Command(cn, "SELECT Documento FROM Compras WHERE Empresa=$empresa AND Projeto=$projeto ORDER BY CriadoEm DESC", empresa, projeto);
        cmd.Transaction = transaction; var chaves = itens.Select(ChaveProduto).ToHashSet(); List<CompraConflito> conflitos = [];
        using var read = cmd.ExecuteReader(); while (read.Read()) { var doc = JsonSerializer.Deserialize<CompraDocumento>(read.GetString(0), Json)!; if (!doc.Fechada) foreach (var item in doc.Itens.Where(i => chaves.Contains(ChaveProduto(i))).DistinctBy(ChaveProduto)) conflitos.Add(new(item.ProdutoId, item.Produto, doc.Id, doc.Titulo, doc.CriadoEm)); } return conflitos; }
    public CompraDocumento? Salvar(string empresa, string projeto, string id, CompraDocumento doc)
    {
        // Returns null when the document does not exist in this scope, leaving the decision to the
        // caller.
        Validar(doc); var atual = Obter(empresa, projeto, id); if (atual is null) return null;
        // Example: the stored version is 3 and the caller sends 3, so the row is written as
        // version 4, but only where it still holds version 3.
        if (doc.Versao != atual.Versao) throw new InvalidOperationException("Esta cotação foi alterada por outra pessoa. Reabra a versão salva antes de continuar.");
        var anterior = doc.Versao; doc.Id = id; doc.CriadoEm = atual.CriadoEm; doc.AtualizadoEm = DateTimeOffset.UtcNow.ToString("O"); doc.Versao++;
        using var cn = Open(); using var cmd = Command(cn, "UPDATE Compras SET AtualizadoEm=$atualizado,Versao=$versao,Titulo=$titulo,QuantidadeItens=$count,Documento=$doc" +
            "\nWHERE Id=$id AND Empresa=$empresa AND Projeto=$projeto AND Versao=$anterior", empresa, projeto, id);
        cmd.Parameters.AddWithValue("$anterior", anterior); Bind(cmd, doc);
        // The version check above and this UPDATE are separate steps, so a save committed in
        // between leaves zero rows changed and is reported as the same conflict.
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Esta cotação foi alterada por outra pessoa. Reabra a versão salva antes de continuar.");
        return doc;
    }
    /// <summary>
    /// Fills the parameters shared by the INSERT and the UPDATE, including the item count and the
    /// full JSON; the document must already carry its final Versao and AtualizadoEm.
    /// </summary>
    static void Bind(SqliteCommand cmd, CompraDocumento doc)
    {
        cmd.Parameters.AddWithValue("$atualizado", doc.AtualizadoEm); cmd.Parameters.AddWithValue("$versao", doc.Versao);
        cmd.Parameters.AddWithValue("$titulo", doc.Titulo); cmd.Parameters.AddWithValue("$count", doc.Itens.Count); cmd.Parameters.AddWithValue("$doc", JsonSerializer.Serialize(doc, Json));
    }
    public static void Validar(CompraDocumento? doc)
    {
        // Limits: a title of 1 to 160 characters, at most 1000 items and at most 30 suppliers.
        if (doc is null || string.IsNullOrWhiteSpace(doc.Titulo) || doc.Titulo.Length > 160 || doc.Itens is null || doc.Itens.Count > 1000 || doc.Fornecedores is null || doc.Fornecedores.Count > 30) throw new ArgumentException("Informe um título e até 1.000 itens (até 30 fornecedores).");
        HashSet<string> fornecedores = [];
        // Supplier ids must be 32 hex digits without hyphens (Guid "N" format) and unique; the set
        // built here is reused below to check price keys.
        foreach (var fornecedor in doc.Fornecedores) if (fornecedor is null || !Guid.TryParseExact(fornecedor.Id, "N", out _) || !fornecedores.Add(fornecedor.Id) || string.IsNullOrWhiteSpace(fornecedor.Nome) || fornecedor.Nome.Length > 160) throw new ArgumentException("Fornecedor inválido ou repetido.");
        HashSet<string> ids = [];
        foreach (var item in doc.Itens)
        {
            // Quantities must be above zero, at most one billion and have no more than six decimal
            // places: 2.5 passes, while 0.0000001 rounds to 0 and fails.
            if (item is null || string.IsNullOrWhiteSpace(item.Id) || item.Id.Length > 200 || !ids.Add(item.Id) ||
                string.IsNullOrWhiteSpace(item.Produto) || item.Produto.Length > 400 || item.ProdutoId is null || item.ProdutoId.Length > 200 ||
                item.Categoria is null || item.Categoria.Length > 200 || item.Grupo is null || item.Grupo.Length > 1000 || item.Quantidade <= 0 || item.Quantidade > 1000000000 || decimal.Round(item.Quantidade, 6) != item.Quantidade || item.Precos is null) throw new ArgumentException("Item inválido. Use quantidades positivas com até seis casas decimais.");
            foreach (var preco in item.Precos)
            {
                // Each price key must name a supplier of this document; a null price passes, while
                // a value must lie between 0 and one billion with at most six decimals.
                if (!fornecedores.Contains(preco.Key) || preco.Value is < 0 or > 1000000000 || (preco.Value is { } valor && decimal.Round(valor, 6) != valor)) throw new ArgumentException("Preço inválido. Use valores não negativos com até seis casas decimais.");
            }
        }
    }
}
