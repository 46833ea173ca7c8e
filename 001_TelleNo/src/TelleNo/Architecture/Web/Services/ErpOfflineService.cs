/*
 * Keeps local SQLite copies of ERP and JSON data and reads them back without calling the remote
 * APIs. Schedules live in a per-company JSON file. QueryOnline pulls a DataTable from the
 * provider, and either Upsert or the BeginJsonStage, AppendJsonStage, CommitJsonStage sequence
 * writes it into a table whose rows are keyed by a SHA-256 hash of their key columns. Every data
 * table written here carries _erp_hash and _erp_synced_at, gains columns as new ones appear, and
 * has a unique index on the hash so inserts can update in place. Sync progress is recorded in the
 * _erp_sync and _erp_schedule_sync tables of the same database. ReadTable serves tables through a
 * two-minute in-memory cache that Upsert, CommitJsonStage and EnsureJsonTable invalidate, and that
 * also expires when the database or its WAL file changes on disk.
 */
using TelleNo.Architecture.Web.Controllers;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace TelleNo.Architecture.Web.Services;

public static class ErpOfflineService
{
    /// <summary>
    /// Materialized tables keyed by "fullpath|table" (see ReadCacheKey), compared
    /// case-insensitively. Entries are dropped on expiry, when the file stamps change, or by
    /// InvalidateReadCache after a write.
    /// </summary>
    private static readonly ConcurrentDictionary<string, OfflineReadCacheEntry> ReadCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock object per cache key, so concurrent ReadTable calls for the same table build it
    /// only once while different tables still load in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> ReadCacheLocks =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upper bound on how long a cached table is served, even when the file stamps have not
    /// changed.
    /// </summary>
    private static readonly TimeSpan ReadCacheLifetime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Static catalog for providers without a dynamic one. GetEndpointsAsync filters it by
    /// normalized provider, and scheduleKeyFallback takes PreferredKeys from the matching entry
    /// when a schedule has no KeyColumns. GetEndpointsAsync never returns the Conta Azul entries
    /// here, because it reads Conta Azul from ContaAzulEndpointCatalog instead.
    /// </summary>
    public static readonly IReadOnlyList<ErpEndpointDefinition> Endpoints =
    [
        // Beltaro / Fendatra.
        new("beltaro","movimento","Movimentos / vendas","BeltaroMovimento","",["documento","codigo_item","timestamp"],["codigo_cliente","codigo_produto","codigo_loja"]),
        new("beltaro","produtos","Produtos","BeltaroProdutos","",["codigoproduto"],["codigo_produto","codigoproduto"]),
        new("beltaro","clientes","Clientes e fornecedores","BeltaroClientesFornec","",["codigocliente"],["codigo_cliente","codigocliente"]),
        new("beltaro","lojas","Lojas","BeltaroLojas","",["codigoloja"],["codigo_loja","codigoloja"]),
        new("beltaro","estoque","Estoque","BeltaroEstoque","",["codigoproduto","codigoloja"],["codigo_produto","codigo_loja"]),
        new("beltaro","pedidos","Pedidos de venda","BeltaroPedidosVenda","",["numero_pedido"],["codigo_cliente","codigo_produto"]),
        new("beltaro","faturas","Faturas","BeltaroFaturas","",["documento"],["codigo_cliente"]),

        // Bling Open API v3.
        new("bling","produtos","Produtos","produtos","data",["id"],["idProduto","produtoId"]),
        new("bling","pedidos","Pedidos de venda","pedidos/vendas","data",["id"],["idContato","contatoId"]),
        new("bling","contatos","Contatos","contatos","data",["id"],["idContato","contatoId"]),
        new("bling","estoques","Saldos de estoque","estoques/saldos","data",["produto.id","idProduto","id"],["idProduto","produtoId"]),
        new("bling","depositos","Depósitos","depositos","data",["id"],["deposito.id","idDeposito"]),
        new("bling","vendedores","Vendedores","vendedores","data",["id"],["vendedor.id","idVendedor"]),
        new("bling","lojas","Lojas","lojas","data",["id"],["loja.id","idLoja"]),

        new("bling","categorias_produtos","Categorias de produtos","categorias/produtos","data",["id"],["categoria.id","idCategoria"]),
        new("bling","categorias_financeiras","Categorias de receitas e despesas","categorias/receitas-despesas","data",["id"],["categoria.id","idCategoria"]),
        new("bling","contas_receber","Contas a receber","contas/receber","data",["id"],["contato.id","idContato"]),
        new("bling","contas_pagar","Contas a pagar","contas/pagar","data",["id"],["contato.id","idContato"]),
        new("bling","formas_pagamento","Formas de pagamento","formas-pagamentos","data",["id"],["formaPagamento.id","idFormaPagamento"]),
        new("bling","nfe","Notas fiscais eletrônicas","nfe","data",["id"],["contato.id","idContato"]),
        new("bling","nfce","Notas fiscais de consumidor","nfce","data",["id"],["contato.id","idContato"]),
        new("bling","nfse","Notas fiscais de serviço","nfse","data",["id"],["contato.id","idContato"]),
        new("bling","pedidos_compras","Pedidos de compra","pedidos/compras","data",["id"],["fornecedor.id","idFornecedor"]),
        new("bling","produtos_fornecedores","Produtos por fornecedor","produtos/fornecedores","data",["id"],["produto.id","fornecedor.id"]),
        new("bling","produtos_lojas","Produtos por loja","produtos/lojas","data",["id"],["produto.id","loja.id"]),
        new("bling","canais_venda","Canais de venda","canais-venda","data",["id"],["canalVenda.id","idCanalVenda"]),
        new("bling","logisticas","Logísticas","logisticas","data",["id"],["logistica.id","idLogistica"]),

        // Omie.
        new("omie","clientes","Clientes","geral/clientes/","ListarClientes",["codigo_cliente_omie"],["codigo_cliente_omie","codigo_cliente"]),
        new("omie","produtos","Produtos","geral/produtos/","ListarProdutos",["codigo_produto"],["codigo_produto"]),
        new("omie","pedidos","Pedidos","produtos/pedido/","ListarPedidos",["codigo_pedido"],["codigo_cliente","codigo_produto"]),
        new("omie","contas_pagar","Contas a pagar","financas/contapagar/","ListarContasPagar",["codigo_lancamento_omie"],["codigo_cliente_fornecedor"]),
        new("omie","contas_receber","Contas a receber","financas/contareceber/","ListarContasReceber",["codigo_lancamento_omie"],["codigo_cliente_fornecedor"]),

        // Conta Azul.
        new("contaazul","vendas","Vendas","v1/sales","",["id"],["customer_id","product_id"]),
        new("contaazul","clientes","Clientes","v1/customers","",["id"],["customer_id"]),
        new("contaazul","eventos_financeiros","Eventos financeiros","v1/financial-events","",["id"],["customer_id","sale_id"]),

        // Nuvemshop.
        new("nuvemshop","produtos","Produtos","products","",["id"],["product_id","variant_id"]),
        new("nuvemshop","pedidos","Pedidos","orders","",["id"],["customer.id","customer_id","product_id"]),
        new("nuvemshop","clientes","Clientes","customers","",["id"],["customer_id"]),

        // Olist / Tiny ERP API v2.
        new("olist","produtos","Produtos","produtos.pesquisa.php","",["id","codigo"],["idProduto","produtoId"]),
        new("olist","pedidos","Pedidos","pedidos.pesquisa.php","",["id","numero"],["idContato","clienteId"]),
        new("olist","contatos","Contatos","contatos.pesquisa.php","",["id","codigo"],["idContato","clienteId"])
    ];
    /// <summary>
    /// Order matters: TableProvider returns the first prefix match, and GetScheduleSyncStatuses
    /// keeps the first provider's entry when a schedule id appears in several databases. "json" is
    /// the only entry that NormalizeProvider maps to an empty string, so callers pass it through
    /// unchanged.
    /// </summary>
    private static readonly string[] Providers = ["contaazul","bling","omie","beltaro","nuvemshop","olist","cobli","json"];

    public static string NormalizeProvider(string provider)
    {
        // Case, spaces, hyphens and underscores are ignored, so "Olist-Tiny" becomes "olisttiny"
        // and then "olist", and "Linx Fendatra" becomes "beltaro". Anything unrecognised,
        // including "json", yields an empty string.
        var value = (provider ?? "").Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
        return value switch
        {
            "beltaro" or "linxfendatra" => "beltaro",
            "contaazul" => "contaazul",
            "nuvemshop" => "nuvemshop",
            "tiny" or "olisttiny" or "olist" => "olist",
            "bling" => "bling",
            "omie" => "omie",
            "cobli" => "cobli",
            _ => ""
        };
    }

    /// <summary>
    /// Display names used as the connection type for MarketingIntegrationApiService; unknown
    /// providers give an empty string.
    /// </summary>
    public static string ConnectionType(string provider) => NormalizeProvider(provider) switch
    { "beltaro" => "Beltaro - Fendatra", "contaazul" => "Conta Azul", "nuvemshop" => "Nuvemshop", "olist" => "Olist Tiny", "bling" => "Bling", "omie" => "Omie", "cobli" => "Cobli", _ => "" };

    /// <summary>
    /// "json" is passed through as is, because NormalizeProvider would turn it into an empty
    /// string. Every other name is normalized first, so "Olist-Tiny" and "olist" call Resolve with
    /// the same arguments.
    /// </summary>
    public static string DatabasePath(BaseController controller, string company, string provider) =>
        ErpOfflineDatabase.Resolve(controller.mpathr(), company, provider == "json" ? "json" : NormalizeProvider(provider));

    /// <summary>
    /// Maps a table name to its database by prefix: "json_" for JSON, otherwise "erp_{provider}_".
    /// For example, "erp_bling_produtos" gives "bling"; a name with neither prefix throws.
    /// </summary>
    private static string TableProvider(string table) =>
        Providers.FirstOrDefault(p => table.StartsWith(p == "json" ? "json_" : $"erp_{p}_", StringComparison.OrdinalIgnoreCase)) ??
        throw new InvalidOperationException("Tabela offline sem integração identificável.");

    public static string ConfigPath(BaseController controller, string company) =>
        Path.Combine(controller.mpath(company), "TXTs", "erp_offline_schedules.json");

    public static List<ErpOfflineSchedule> LoadSchedules(BaseController controller, string company)
    {
        var path = ConfigPath(controller, company);
        // A missing file, unreadable content, invalid JSON and a file holding JSON null all yield
        // an empty list.
        if (!File.Exists(path)) return [];
        try { return Newtonsoft.Json.JsonConvert.DeserializeObject<List<ErpOfflineSchedule>>(File.ReadAllText(path)) ?? []; }
        catch { return []; }
    }

    public static void SaveSchedules(BaseController controller, string company, IEnumerable<ErpOfflineSchedule> schedules)
    {
        var path = ConfigPath(controller, company);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The schedules are written to a temporary file that is then moved over the target with
        // overwrite. A failure mid-write therefore leaves the previous schedules file in place
        // rather than a truncated one.
        var temp = path + ".tmp";
        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(temp, Newtonsoft.Json.JsonConvert.SerializeObject(schedules, Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Upserts one row per schedule in _erp_schedule_sync to track a run's lifecycle and progress.
    /// It uses its own connection and commits immediately, independent of any data transaction.
    /// </summary>
    public static void SetScheduleSyncStatus(BaseController controller, string company, string scheduleId, string provider,
        string status, string currentEndpoint = "", int totalEndpoints = 0, int completedEndpoints = 0,
        int rowCount = 0, string? error = null, bool newExecution = false)
    {
        var path = DatabasePath(controller, company, provider);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadWriteCreate;Cache=Shared");
        connection.Open();
        // Waits up to 30 seconds for a lock held by a concurrent writer, such as an Upsert
        // transaction on the same file, instead of failing at once with SQLITE_BUSY.
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA busy_timeout=30000;"; pragma.ExecuteNonQuery(); }
        using (var ddl = connection.CreateCommand())
        {
            ddl.CommandText = """
CREATE TABLE IF NOT EXISTS _erp_schedule_sync (
schedule_id TEXT PRIMARY KEY, provider TEXT, status TEXT, queued_at TEXT, started_at TEXT,
finished_at TEXT, last_success_at TEXT, current_endpoint TEXT, total_endpoints INTEGER,
completed_endpoints INTEGER, row_count INTEGER, last_error TEXT);
""";
            ddl.ExecuteNonQuery();
        }
        var now = DateTimeOffset.Now.ToString("O");
        using var command = connection.CreateCommand();
        // Timestamps follow the status. "queued" stamps queued_at and clears started_at and
        // finished_at. "running" with newExecution stamps started_at and clears finished_at, while
        // "running" without it keeps an existing started_at. "completed", "failed" and "cancelled"
        // stamp finished_at unless newExecution is set, and "completed" also stamps
        // last_success_at. Progress fields and last_error are overwritten on every call, so
        // passing no error clears a previous one.
        command.CommandText = """
INSERT INTO _erp_schedule_sync
(schedule_id,provider,status,queued_at,started_at,finished_at,last_success_at,current_endpoint,total_endpoints,completed_endpoints,row_count,last_error)
VALUES (@id,@provider,@status,CASE WHEN @status='queued' THEN @now ELSE NULL END,CASE WHEN @status='running' THEN @now ELSE NULL END,
CASE WHEN @status IN ('completed','failed','cancelled') THEN @now ELSE NULL END,CASE WHEN @status='completed' THEN @now ELSE NULL END,
@endpoint,@total,@completed,@rows,@error)
ON CONFLICT(schedule_id) DO UPDATE SET
provider=@provider,status=@status,
queued_at=CASE WHEN @status='queued' THEN @now ELSE queued_at END,
started_at=CASE WHEN @status='queued' THEN NULL WHEN @status='running' AND @newRun=1 THEN @now WHEN @status='running' THEN COALESCE(started_at,@now) ELSE started_at END,
finished_at=CASE WHEN @status='queued' OR @newRun=1 THEN NULL WHEN @status IN ('completed','failed','cancelled') THEN @now ELSE finished_at END,
last_success_at=CASE WHEN @status='completed' THEN @now ELSE last_success_at END,
current_endpoint=@endpoint,total_endpoints=@total,completed_endpoints=@completed,row_count=@rows,last_error=@error;
""";
        command.Parameters.AddWithValue("@id", scheduleId);
        // Stored normalized, which for "json" is an empty string. GetScheduleSyncStatuses filters
        // with the same normalization, so the values match.
        command.Parameters.AddWithValue("@provider", NormalizeProvider(provider));
        command.Parameters.AddWithValue("@status", status);
        command.Parameters.AddWithValue("@now", now);
        command.Parameters.AddWithValue("@newRun", newExecution ? 1 : 0);
        command.Parameters.AddWithValue("@endpoint", currentEndpoint ?? "");
        command.Parameters.AddWithValue("@total", totalEndpoints);
        command.Parameters.AddWithValue("@completed", completedEndpoints);
        command.Parameters.AddWithValue("@rows", rowCount);
        // A null error is stored as SQL NULL rather than an empty string.
        command.Parameters.AddWithValue("@error", (object?)error ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns statuses keyed by schedule id, compared case-insensitively.
    /// </summary>
    public static IReadOnlyDictionary<string, ErpOfflineSyncStatus> GetScheduleSyncStatuses(BaseController controller, string company, string provider = "")
    {
        static string Text(Microsoft.Data.Sqlite.SqliteDataReader source, int index) =>
            source.IsDBNull(index) ? "" : source.GetString(index);

        // With no provider, queries each provider's database in Providers order and keeps the
        // first status seen for each schedule id.
        if (string.IsNullOrWhiteSpace(provider))
            return Providers.SelectMany(p => GetScheduleSyncStatuses(controller, company, p))
                .GroupBy(x => x.Key)
                .ToDictionary(g => g.Key, g => g.First().Value);

        var path = DatabasePath(controller, company, provider);
        var result = new Dictionary<string, ErpOfflineSyncStatus>(StringComparer.OrdinalIgnoreCase);
        // A missing database or status table means no statuses rather than an error. Opening
        // read-only does not create the file.
        if (!File.Exists(path)) return result;
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
        connection.Open();
        using (var exists = connection.CreateCommand())
        {
            exists.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='_erp_schedule_sync'";
            if (Convert.ToInt32(exists.ExecuteScalar()) == 0) return result;
        }
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT schedule_id,provider,status,queued_at,started_at,finished_at,last_success_at,current_endpoint,total_endpoints,completed_endpoints,row_count,last_error FROM _erp_schedule_sync" + (string.IsNullOrWhiteSpace(provider) ? "" : " WHERE provider=@provider");
        if (!string.IsNullOrWhiteSpace(provider)) command.Parameters.AddWithValue("@provider", NormalizeProvider(provider));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // NULL text columns become empty strings and NULL counts become 0.
            var status = new ErpOfflineSyncStatus
            {
                ScheduleId = Text(reader, 0), Provider = Text(reader, 1), Status = Text(reader, 2),
                QueuedAt = Text(reader, 3), StartedAt = Text(reader, 4), FinishedAt = Text(reader, 5),
                LastSuccessAt = Text(reader, 6), CurrentEndpoint = Text(reader, 7),
                TotalEndpoints = reader.IsDBNull(8) ? 0 : reader.GetInt32(8),
                CompletedEndpoints = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                RowCount = reader.IsDBNull(10) ? 0 : reader.GetInt32(10),
                LastError = Text(reader, 11)
            };
            // schedule_id is the primary key, so each id appears at most once per database.
            result[status.ScheduleId] = status;
        }
        return result;
    }

    public static async Task<IReadOnlyList<ErpEndpointDefinition>> GetEndpointsAsync(string provider)
    {
        var normalized = NormalizeProvider(provider);
        // Conta Azul and Cobli come from their own catalogs; only the other providers use the
        // static Endpoints list.
        if (normalized == "contaazul")
            return await ContaAzulEndpointCatalog.ReadOfflineAsync();
        // Cobli resources whose path contains a '{' are left out of the list.
        if (normalized == "cobli")
            return (await CobliEndpointCatalog.ReadAsync()).Where(x => !x.Resource.Contains('{')).ToArray();
        return Endpoints.Where(x => x.Provider == normalized).ToArray();
    }

    public static DataTable QueryOnline(BaseController controller, string company, ErpOfflineSchedule schedule)
    {
        // Blocks on the async catalog read. The schedule's EndpointKey must match a key in its
        // provider's catalog, or the call fails.
        var endpoint = GetEndpointsAsync(schedule.Provider).GetAwaiter().GetResult().FirstOrDefault(x => x.Key == schedule.EndpointKey) ?? throw new InvalidOperationException("Endpoint ERP não encontrado no catálogo.");
        JObject parameters;
        // Blank ParametersJson means an empty object. Text that is not a JSON object is reported
        // as an InvalidOperationException that wraps the parse error.
        try { parameters = string.IsNullOrWhiteSpace(schedule.ParametersJson) ? [] : JObject.Parse(schedule.ParametersJson); }
        catch (Exception ex) { throw new InvalidOperationException("Parâmetros do endpoint devem ser um objeto JSON.", ex); }
        if (endpoint.Provider == "beltaro")
        {
            // Beltaro settings come from the company's config_{company}.ini under TXTs. Each of
            // the six values is read with cread and passed through decifrar before the service is
            // built.
            var config = controller.mpath(company) + "/TXTs/config_" + company + ".ini";
            var service = new BeltaroFendatraService(controller.decifrar(controller.cread(config, "beltaro-endpoint", "", 0), false, false), controller.decifrar(controller.cread(config, "beltaro-usuario", "", 0), false, false), controller.decifrar(controller.cread(config, "beltaro-senha", "", 0), false, false), controller.decifrar(controller.cread(config, "beltaro-portal", "", 0), false, false), controller.decifrar(controller.cread(config, "beltaro-chave", "", 0), false, false), controller.decifrar(controller.cread(config, "beltaro-grupo", "", 0), false, false));
            // Beltaro takes the company CNPJ and the timestamp as separate arguments, so they are
            // removed from the remaining parameters. The timestamp defaults to "0" when absent.
            var cnpj = parameters["cnpjEmp"]?.ToString() ?? "";
            var timestamp = parameters["timestamp"]?.ToString() ?? "0";
            parameters.Remove("cnpjEmp");
            parameters.Remove("timestamp");
            // The remaining parameters are sent as compact JSON. For example,
            // {"cnpjEmp":"x","timestamp":"5","pagina":2} becomes cnpj "x", timestamp "5" and
            // {"pagina":2}.
            return service.Consultar(endpoint.Resource, cnpj, timestamp, parameters.ToString(Newtonsoft.Json.Formatting.None));
        }
        // Other providers go through MarketingIntegrationApiService, chosen by the display name
        // from ConnectionType.
        var api = new MarketingIntegrationApiService(ConnectionType(endpoint.Provider), company, controller);
        // Parameters are wrapped under "parametros", so {"pagina":1} is sent as
        // {"parametros":{"pagina":1}}, together with the endpoint's resource and selector.
        return api.Consultar(endpoint.Resource, endpoint.Selector, new JObject { ["parametros"] = parameters }.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>
    /// Writes a DataTable into the offline table within one transaction and returns the number of
    /// input rows. When committedCounts is given, rows already stored are counted as skipped and
    /// left untouched, and the callback receives (added, skipped) only after the commit. Without
    /// it, every row is upserted. writeSyncStatus false marks a staging append: no WAL switch, no
    /// JSON reconciliation and no _erp_sync entry.
    /// </summary>
    public static int Upsert(BaseController controller, string company, ErpOfflineSchedule schedule, DataTable data,
        Action<int, int>? committedCounts = null, CancellationToken cancellationToken = default, bool writeSyncStatus = true)
    {
        ArgumentNullException.ThrowIfNull(data);
        cancellationToken.ThrowIfCancellationRequested();
        // Without a TableName, the table is named from provider and endpoint, so "bling" and
        // "produtos" give "bling_produtos". In either case SafeName restricts the name to letters,
        // digits and underscores.
        var table = SafeName(string.IsNullOrWhiteSpace(schedule.TableName) ? NormalizeProvider(schedule.Provider)+"_"+schedule.EndpointKey : schedule.TableName);
        var path = DatabasePath(controller, company, schedule.Provider);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadWriteCreate;Cache=Shared");
        connection.Open();
        // WAL mode is requested only for normal syncs. SQLite stores the WAL journal mode in the
        // database file, so it persists for later connections.
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = writeSyncStatus ? "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000;" : "PRAGMA busy_timeout=30000;"; pragma.ExecuteNonQuery(); }
        // Schema changes, deletions, inserts, reconciliation and the sync status all share this
        // transaction. An exception or cancellation before Commit therefore leaves the table as it
        // was.
        using var transaction = connection.BeginTransaction();
        try
        {
            // Source columns are mapped through SafeName and de-duplicated case-insensitively,
            // keeping the first. For example, "valor total" and "valor-total" both become
            // "valor_total", and only the first column's values are stored.
            var columns = data.Columns.Cast<DataColumn>().Select(c => (Original: c.ColumnName, Safe: SafeName(c.ColumnName), Type: c.DataType)).GroupBy(c => c.Safe, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            // A new table starts with only the hash and sync-time columns; data columns are added
            // below.
            using (var create = connection.CreateCommand()) { create.Transaction = transaction; create.CommandText = $"CREATE TABLE IF NOT EXISTS {Q(table)} (_erp_hash TEXT NOT NULL, _erp_synced_at TEXT NOT NULL);"; create.ExecuteNonQuery(); }
            var existing = GetColumns(connection, table, transaction);
            // Columns missing from the stored table are added with a type from SqliteColumnType.
            // Existing columns are never altered or removed, so stored rows hold NULL in the new
            // columns.
            foreach (var column in columns.Where(c => !existing.Contains(c.Safe)))
                using (var alter = connection.CreateCommand()) { alter.Transaction = transaction; alter.CommandText = $"ALTER TABLE {Q(table)} ADD COLUMN {Q(column.Safe)} {SqliteColumnType(column.Type)};"; alter.ExecuteNonQuery(); }
            // The unique index on _erp_hash is what lets the INSERT ... ON CONFLICT(_erp_hash)
            // below work. SQLite rejects an ON CONFLICT target that has no matching unique
            // constraint.
            using (var index = connection.CreateCommand()) { index.Transaction = transaction; index.CommandText = $"CREATE UNIQUE INDEX IF NOT EXISTS {Q("ux_"+table+"_erp_hash")} ON {Q(table)} (_erp_hash);"; index.ExecuteNonQuery(); }

            // Parent replacement: every stored row that shares a parent value with the incoming
            // data is deleted first, so details no longer returned for that parent disappear. The
            // column must exist in the data, or the whole write fails.
            if (!string.IsNullOrWhiteSpace(schedule.ReplaceRowsByColumn))
            {
                var parentColumn = schedule.ReplaceRowsByColumn;
                if (!data.Columns.Contains(parentColumn))
                    throw new InvalidOperationException("A coluna identificadora da listagem não está presente nos detalhes.");
                // Each distinct parent value is deleted once, compared as text.
                foreach (var parent in data.Rows.Cast<DataRow>().Select(row => row[parentColumn]?.ToString() ?? "").Distinct(StringComparer.Ordinal))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var delete = connection.CreateCommand();
                    delete.Transaction = transaction;
                    delete.CommandText = $"DELETE FROM {Q(table)} WHERE {Q(SafeName(parentColumn))}=@parent";
                    delete.Parameters.AddWithValue("@parent", parent);
                    delete.ExecuteNonQuery();
                }
            }

            // added and skipped are only incremented when committedCounts is given.
            int added = 0, skipped = 0;
            // Only JSON schedules reconcile, and stage appends never do. Hashes from this page are collected so that stored
            // rows whose date values fall inside the page's period, but which did not come back,
            // can be removed afterwards.
            var jsonReconciliation = schedule.Provider == "json" && writeSyncStatus ? JsonPeriodReconciliation.From(data) : null;
            // Filled only when reconciliation is active; it holds the hashes of this page's rows.
            var livePageHashes = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow row in data.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The hash depends only on the key columns: the schedule's KeyColumns if set, else
                // the provider fallback, else all columns. A row whose key is unchanged but whose
                // other fields changed keeps its hash and is updated in place.
                var hash = RowHash(row, data.Columns.Cast<DataColumn>(), schedule.KeyColumns.Length > 0 ? schedule.KeyColumns : scheduleKeyFallback(schedule, data));
                if (jsonReconciliation is not null)
                    livePageHashes.Add(hash);
                // With a callback, a stored hash is counted as skipped and the row is not written,
                // so its data and _erp_synced_at stay as before.
                if (committedCounts is not null)
                    using (var check = connection.CreateCommand())
                    {
                        check.Transaction = transaction;
                        check.CommandText = $"SELECT EXISTS(SELECT 1 FROM {Q(table)} WHERE _erp_hash=@hash)";
                        check.Parameters.AddWithValue("@hash", hash);
                        if (Convert.ToInt32(check.ExecuteScalar()) == 1) { skipped++; continue; }
                        added++;
                    }
                using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                var names = new List<string> { "_erp_hash", "_erp_synced_at" };
                names.AddRange(columns.Select(c => c.Safe));
                // Worked example for data columns a and b: the names are _erp_hash,
                // _erp_synced_at, a and b, with placeholders @p0 to @p3. The conflict branch sets
                // _erp_synced_at=@p1, a=@p2 and b=@p3, and leaves the hash alone.
                insert.CommandText = $"INSERT INTO {Q(table)} ({string.Join(",", names.Select(Q))}) VALUES ({string.Join(",", names.Select((_,i)=>"@p"+i))}) ON CONFLICT(_erp_hash) DO UPDATE SET {string.Join(",", names.Skip(1).Select((n,i)=>$"{Q(n)}=@p{i+1}"))};";
                insert.Parameters.AddWithValue("@p0", hash);
                insert.Parameters.AddWithValue("@p1", DateTimeOffset.Now.ToString("O"));
                // Data values start at @p2. They are read through the original column name and
                // then converted by SqliteValue.
                for (var i=0;i<columns.Count;i++) insert.Parameters.AddWithValue("@p"+(i+2), SqliteValue(row[columns[i].Original]));
                insert.ExecuteNonQuery();
            }
            int removed = 0;
            // Stored rows absent from this page are removed when their date columns fall inside
            // the page's period, as judged by JsonPeriodReconciliation.
            if (jsonReconciliation is not null)
            {
                var available = GetColumns(connection, table, transaction);
                // Every date field must exist as a column in the stored table; otherwise the
                // stored dates cannot be compared.
                var columnsComplete = !jsonReconciliation.DateFields.Any(x => !available.Contains(x));
                using var stored = connection.CreateCommand();
                stored.Transaction = transaction;
                stored.CommandText = columnsComplete
                    ? $"SELECT _erp_hash,{string.Join(",", jsonReconciliation.DateFields.Select(Q))} FROM {Q(table)}"
                    : $"SELECT COUNT(*) FROM {Q(table)}";
                if (!columnsComplete)
                {
                    // If the dates cannot be checked and the table already holds rows, the write
                    // aborts and the transaction rolls back, keeping the old data. An empty table
                    // needs no reconciliation.
                    if (Convert.ToInt64(stored.ExecuteScalar()) > 0)
                        throw new InvalidOperationException("Não foi possível conferir as datas dos registros anteriores. Dados preservados.");
                }
                else
                {
                    var stale = new List<string>();
                    using (var reader = stored.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var hash = reader.GetString(0);
                            // Rows returned in this page are never stale.
                            if (livePageHashes.Contains(hash)) continue;
                            // Reader columns 1 to n line up with DateFields in the order they were
                            // selected.
                            var dates = Enumerable.Range(1, jsonReconciliation.DateFields.Length).Select(reader.GetValue);
                            if (jsonReconciliation.Includes(dates)) stale.Add(hash);
                        }
                    }
                    // Stale hashes are collected first and deleted only after the reader has been
                    // disposed.
                    foreach (var hash in stale)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        using var delete = connection.CreateCommand();
                        delete.Transaction = transaction;
                        delete.CommandText = $"DELETE FROM {Q(table)} WHERE _erp_hash=@hash";
                        delete.Parameters.AddWithValue("@hash", hash);
                        removed += delete.ExecuteNonQuery();
                    }
                }
            }

            // The _erp_sync entry is written inside the same transaction, so it becomes visible
            // only together with the data.
            if (writeSyncStatus)
                WriteSyncStatus(connection, schedule, table, data.Rows.Count, null, transaction);
            // A last cancellation check before commit; once Commit runs, the write is no longer
            // undone.
            cancellationToken.ThrowIfCancellationRequested();
            transaction.Commit();
            // Set after the commit so callers can read how many rows reconciliation removed. It is
            // 0 when reconciliation did not run.
            data.ExtendedProperties["MyBI_JsonRemovedRows"] = removed;
            // Drops the cached copy so the next ReadTable reloads the new data.
            InvalidateReadCache(path, table);
            committedCounts?.Invoke(added, skipped);
            // Returns the input row count, including skipped rows, not the number of new rows.
            return data.Rows.Count;
        }
        catch { throw; }
    }

    /// <summary>
    /// Starts a staged JSON load. The stage table for this schedule is dropped and recreated empty,
    /// so leftovers from an earlier run never reach the next commit. Returns the stage name, which
    /// AppendJsonStage, CommitJsonStage and AbandonJsonStage check against the schedule.
    /// </summary>
    public static string BeginJsonStage(BaseController controller, string company, ErpOfflineSchedule schedule)
    {
        var stage = JsonStageName(schedule);
        var path = DatabasePath(controller, company, "json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadWriteCreate;Cache=Shared");
        connection.Open();
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000;"; pragma.ExecuteNonQuery(); }
        using var transaction = connection.BeginTransaction();
        using var create = connection.CreateCommand();
        create.Transaction = transaction;
        create.CommandText = $"DROP TABLE IF EXISTS {Q(stage)}; CREATE TABLE {Q(stage)} (_erp_hash TEXT NOT NULL, _erp_synced_at TEXT NOT NULL);";
        create.ExecuteNonQuery();
        transaction.Commit();
        return stage;
    }

    public static void AppendJsonStage(BaseController controller, string company, ErpOfflineSchedule schedule, string stage, DataTable batch, CancellationToken cancellationToken)
    {
        // The stage name is derived from schedule.Id, so a stage belonging to another schedule is
        // rejected.
        if (stage != JsonStageName(schedule)) throw new InvalidOperationException("Tabela de preparação inválida.");
        // An empty batch adds nothing and creates no columns.
        if (batch.Rows.Count == 0) return;
        // A throwaway schedule that points Upsert at the stage table with provider "json".
        // KeyColumns are kept, so staged rows hash with the schedule's key columns.
        // ReplaceRowsByColumn is kept too, so a batch containing a parent value deletes that
        // parent's rows staged by earlier batches.
        var temporary = new ErpOfflineSchedule
        {
            Id = schedule.Id + ":stage", Provider = "json", EndpointKey = schedule.EndpointKey, TableName = stage,
            KeyColumns = schedule.KeyColumns, ReplaceRowsByColumn = schedule.ReplaceRowsByColumn
        };
        // writeSyncStatus false: no reconciliation and no _erp_sync entry for the stage.
        Upsert(controller, company, temporary, batch, null, cancellationToken, false);
    }

    /// <summary>
    /// Merges the stage into the target table in one transaction and drops the stage. Returns
    /// (staged rows, rows whose hash was new to the target, rows whose hash already existed). For
    /// example, 10 staged rows of which 3 already exist give (10, 7, 3).
    /// </summary>
    public static (int Rows, int Added, int Skipped) CommitJsonStage(BaseController controller, string company, ErpOfflineSchedule schedule, string stage, CancellationToken cancellationToken)
    {
        if (stage != JsonStageName(schedule)) throw new InvalidOperationException("Tabela de preparação inválida.");
        // Unlike Upsert there is no fallback name, so schedule.TableName decides the target; a
        // blank one becomes "dados" through SafeName.
        var table = SafeName(schedule.TableName);
        var path = DatabasePath(controller, company, "json");
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadWriteCreate;Cache=Shared");
        connection.Open();
        using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA busy_timeout=30000;"; pragma.ExecuteNonQuery(); }
        using var transaction = connection.BeginTransaction();
        cancellationToken.ThrowIfCancellationRequested();
        var columns = new List<(string Name, string Type)>();
        using (var info = connection.CreateCommand())
        {
            info.Transaction = transaction;
            // The stage's column names and declared types are read back, so the target gains the
            // same columns with the same types.
            info.CommandText = "PRAGMA table_info(" + Q(stage) + ")";
            using var reader = info.ExecuteReader();
            while (reader.Read()) columns.Add((reader.GetString(1), reader.GetString(2)));
        }
        // A stage created by BeginJsonStage has _erp_hash first and _erp_synced_at second. A
        // missing stage yields no columns and fails here.
        if (columns.Count < 2 || columns[0].Name != "_erp_hash") throw new InvalidOperationException("Preparação JSON ausente ou inválida.");
        using (var create = connection.CreateCommand()) { create.Transaction = transaction; create.CommandText = "CREATE TABLE IF NOT EXISTS " + Q(table) + " (_erp_hash TEXT NOT NULL, _erp_synced_at TEXT NOT NULL);"; create.ExecuteNonQuery(); }
        var existing = GetColumns(connection, table, transaction);
        // Only columns absent from the target are added. Target columns that the stage lacks
        // remain and receive NULL in new rows.
        foreach (var column in columns.Where(c => !existing.Contains(c.Name)))
            using (var alter = connection.CreateCommand()) { alter.Transaction = transaction; alter.CommandText = $"ALTER TABLE {Q(table)} ADD COLUMN {Q(column.Name)} {column.Type};"; alter.ExecuteNonQuery(); }
        using (var index = connection.CreateCommand()) { index.Transaction = transaction; index.CommandText = $"CREATE UNIQUE INDEX IF NOT EXISTS {Q("ux_" + table + "_erp_hash")} ON {Q(table)} (_erp_hash);"; index.ExecuteNonQuery(); }

        long Count(string sql) { using var c = connection.CreateCommand(); c.Transaction = transaction; c.CommandText = sql; return Convert.ToInt64(c.ExecuteScalar()); }
        // Both counts are taken before the merge, so replaced reflects hashes that existed before
        // this commit. The checked casts raise OverflowException rather than wrapping past
        // int.MaxValue.
        var rows = checked((int)Count("SELECT COUNT(*) FROM " + Q(stage)));
        var replaced = checked((int)Count($"SELECT COUNT(*) FROM {Q(stage)} AS s WHERE EXISTS (SELECT 1 FROM {Q(table)} AS t WHERE t._erp_hash=s._erp_hash)"));
        // With an empty stage, the target is still created but left unchanged, and no sync status
        // is written.
        if (rows > 0)
        {
            // Parent replacement as in Upsert, but set-based: target rows whose parent value
            // appears anywhere in the stage are deleted before the insert.
            if (!string.IsNullOrWhiteSpace(schedule.ReplaceRowsByColumn))
            {
                var parent = SafeName(schedule.ReplaceRowsByColumn);
                if (!columns.Any(c => c.Name.Equals(parent, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Identificador da listagem ausente na preparação JSON.");
                // Indexes the stage's parent column so the correlated EXISTS below does not scan
                // the whole stage for every target row.
                using (var parentIndex = connection.CreateCommand()) { parentIndex.Transaction = transaction; parentIndex.CommandText = $"CREATE INDEX IF NOT EXISTS {Q("ix_"+stage+"_parent")} ON {Q(stage)} ({Q(parent)});"; parentIndex.ExecuteNonQuery(); }
                using var delete = connection.CreateCommand(); delete.Transaction = transaction; delete.CommandText = $"DELETE FROM {Q(table)} WHERE EXISTS (SELECT 1 FROM {Q(stage)} AS s WHERE s.{Q(parent)}={Q(table)}.{Q(parent)})"; delete.ExecuteNonQuery();
            }
            cancellationToken.ThrowIfCancellationRequested();
            var names = columns.Select(c => c.Name).ToArray();
            using var command = connection.CreateCommand(); command.Transaction = transaction;
            // excluded. refers to the incoming stage row, so a conflict overwrites every stage
            // column except _erp_hash. "WHERE 1" is needed because SQLite requires a WHERE clause
            // on a SELECT that feeds an upsert, to tell ON CONFLICT apart from a join constraint.
            command.CommandText = $"INSERT INTO {Q(table)} ({string.Join(",", names.Select(Q))}) " +
                $"SELECT {string.Join(",", names.Select(Q))} FROM {Q(stage)} WHERE 1 " +
                $"ON CONFLICT(_erp_hash) DO UPDATE SET {string.Join(",", names.Skip(1).Select(n => Q(n) + "=excluded." + Q(n)))};";
            command.ExecuteNonQuery();
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (rows > 0) WriteSyncStatus(connection, schedule, table, rows, null, transaction);
        // The stage is dropped inside the transaction. After a failure it therefore remains,
        // available for another CommitJsonStage or for AbandonJsonStage.
        using (var drop = connection.CreateCommand()) { drop.Transaction = transaction; drop.CommandText = "DROP TABLE " + Q(stage); drop.ExecuteNonQuery(); }
        transaction.Commit();
        InvalidateReadCache(path, table);
        return (rows, rows - replaced, replaced);
    }

    /// <summary>
    /// Drops the stage without touching the target. ReadWrite mode does not create a missing
    /// database, and a missing file returns early.
    /// </summary>
    public static void AbandonJsonStage(BaseController controller, string company, ErpOfflineSchedule schedule, string stage)
    {
        if (stage != JsonStageName(schedule)) throw new InvalidOperationException("Tabela de preparação inválida.");
        var path = DatabasePath(controller, company, "json");
        if (!File.Exists(path)) return;
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadWrite;Cache=Shared");
        connection.Open();
        using var command = connection.CreateCommand(); command.CommandText = "DROP TABLE IF EXISTS " + Q(stage); command.ExecuteNonQuery();
    }

    /// <summary>
    /// The stage name is "json_stage_" plus the first 32 hex characters of the SHA-256 of the
    /// schedule id. That is 43 characters, within SafeName's 60. Its "json_" prefix makes
    /// TableProvider map it to the JSON database, while ListTables hides it.
    /// </summary>
    private static string JsonStageName(ErpOfflineSchedule schedule) =>
        "json_stage_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(schedule.Id))).Substring(0, 32).ToLowerInvariant();

    /// <summary>
    /// Creates an empty JSON table holding only the hash and sync-time columns. When emptySchema
    /// has columns, its XML schema is stored in _json_empty_schema under the table name, replacing
    /// any earlier one. MaterializeTable can then return the expected columns while the table has
    /// no data columns.
    /// </summary>
    public static void EnsureJsonTable(BaseController controller, string company, string tableName, DataTable? emptySchema = null)
    {
        var table = SafeName(tableName);
        var path = DatabasePath(controller, company, "json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadWriteCreate");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"CREATE TABLE IF NOT EXISTS {Q(table)} (_erp_hash TEXT NOT NULL, _erp_synced_at TEXT NOT NULL);";
        command.ExecuteNonQuery();
        if (emptySchema?.Columns.Count > 0)
        {
            using var schemaText = new StringWriter(CultureInfo.InvariantCulture);
            // Clone copies the structure without rows, and the copy is renamed to the safe table
            // name before its schema is written.
            var schema = emptySchema.Clone();
            schema.TableName = table;
            schema.WriteXmlSchema(schemaText);
            command.CommandText = "CREATE TABLE IF NOT EXISTS _json_empty_schema (table_name TEXT PRIMARY KEY, schema_xml TEXT NOT NULL);";
            command.ExecuteNonQuery();
            command.CommandText = "INSERT INTO _json_empty_schema(table_name,schema_xml) VALUES ($table,$schema) ON CONFLICT(table_name) DO UPDATE SET schema_xml=excluded.schema_xml;";
            command.Parameters.AddWithValue("$table", table);
            command.Parameters.AddWithValue("$schema", schemaText.ToString());
            command.ExecuteNonQuery();
        }
        InvalidateReadCache(path, table);
    }

    /// <summary>
    /// Reads a whole offline table as a DataTable. The provider and database come from the
    /// table-name prefix, failures are logged with a per-call id and rethrown, and full reads are
    /// cached per database path and table.
    /// </summary>
    public static DataTable ReadTable(BaseController controller, string company, string tableName, bool schemaOnly = false)
    {
        // Random id that ties the log entry to this call.
        var operation = Guid.NewGuid().ToString("N");
        // Placeholder shown in the log when the failure happens before the path is resolved.
        var resolvedPath = "(não resolvido)";
        var requestedTable = tableName;
        try
        {
            var provider = TableProvider(tableName);
            resolvedPath = Path.GetFullPath(DatabasePath(controller, company, provider));
            var table = SafeName(tableName);
            requestedTable = table;
            if (!File.Exists(resolvedPath)) throw new InvalidOperationException("O banco offline ainda não foi gerado.");
            // Schema-only reads bypass the cache and return the columns with no rows.
            if (schemaOnly) return MaterializeTable(resolvedPath, table, provider == "json", true);

            var cacheKey = ReadCacheKey(resolvedPath, table);
            // Fast path without the lock; a hit requires an unexpired entry whose file stamps
            // still match.
            if (TryGetCachedTable(cacheKey, resolvedPath, out var cachedTable))
                return cachedTable;

            var gate = ReadCacheLocks.GetOrAdd(cacheKey, _ => new object());
            // Double-checked: another thread may have filled the cache while this one waited, so
            // the lookup is repeated before loading. The cached DataTable instance is returned to
            // every caller that hits it.
            lock (gate)
            {
                if (TryGetCachedTable(cacheKey, resolvedPath, out cachedTable))
                    return cachedTable;

                var table2 = MaterializeTable(resolvedPath, table, provider == "json", false);
                StoreCachedTable(cacheKey, resolvedPath, table2);
                return table2;
            }
        }
        catch (Exception ex)
        {
            // Logs and rethrows, so the caller still sees the original exception.
            controller.grava_log("ERP OFFLINE erro", $"id={operation}; empresa={company}; banco={resolvedPath}; tabela={requestedTable}; erro={ex.GetType().Name}: {ex.Message}", "", 1);
            throw;
        }
    }

    /// <summary>
    /// Loads a table's visible columns over a read-only connection. projectJson adds date detection
    /// and JsonRateioProjection expansion for JSON tables.
    /// </summary>
    private static DataTable MaterializeTable(string path, string table, bool projectJson, bool schemaOnly)
    {
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
        connection.Open();
        // The name is checked against the actual table list before it is spliced into SQL.
        if (!ListTables(connection).Contains(table, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Tabela offline não encontrada.");
        // Columns starting with an underscore, such as _erp_hash and _erp_synced_at, are internal
        // and never returned.
        var columns = GetColumns(connection,table).Where(column => !column.StartsWith("_", StringComparison.Ordinal)).ToList();
        // Uma página JSON vazia também é uma sincronização válida. Como o banco local não guarda o schema
        // das chaves opcionais do JSON, recupera-se o schema da última execução sem apagar o cabeçalho.
        if (columns.Count == 0)
        {
            if (projectJson)
            {
                using var schemaCommand = connection.CreateCommand();
                schemaCommand.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='_json_empty_schema'";
                if (Convert.ToInt32(schemaCommand.ExecuteScalar()) > 0)
                {
                    schemaCommand.CommandText = "SELECT schema_xml FROM _json_empty_schema WHERE table_name=$table";
                    schemaCommand.Parameters.AddWithValue("$table", table);
                    if (schemaCommand.ExecuteScalar() is string schemaXml)
                    {
                        var schemaTable = new DataTable(table);
                        // DTD processing is prohibited and no resolver is set, so parsing the
                        // stored schema XML cannot pull in external content.
                        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
                        using var reader = new StringReader(schemaXml);
                        using var xml = System.Xml.XmlReader.Create(reader, settings);
                        schemaTable.ReadXmlSchema(xml);
                        // The empty schema goes through the same JsonRateioProjection expansion as
                        // loaded data, but without date detection.
                        return JsonRateioProjection.Expand(schemaTable);
                    }
                }
            }
            // Non-JSON tables, and JSON tables with no stored schema, come back as an empty table
            // with no columns.
            return new DataTable(table);
        }
        using var command = connection.CreateCommand();
        // LIMIT 0 gives the column layout without any rows.
        command.CommandText = "SELECT " + string.Join(",", columns.Select(Q)) + " FROM " + Q(table) + (schemaOnly ? " LIMIT 0" : "");
        using var reader2 = command.ExecuteReader();
        var result = new DataTable(table);
        result.Load(reader2);
        if (!projectJson) return result;
        var typed = JsonApiDateSupport.DetectDateColumns(result);
        var projected = JsonRateioProjection.Expand(typed);
        return projected;
    }

    /// <summary>
    /// Callers pass a full path and a SafeName table, so reads and invalidations build the same
    /// key.
    /// </summary>
    private static string ReadCacheKey(string path, string table) =>
        path + "|" + table;

    /// <summary>
    /// The WAL file is stamped too, because in WAL mode committed writes can land in the -wal file
    /// without changing the main file's size or write time.
    /// </summary>
    private static OfflineFileVersion ReadFileVersion(string path)
    {
        var database = FileStamp(path);
        var wal = FileStamp(path + "-wal");
        return new OfflineFileVersion(database.Length, database.Ticks, wal.Length, wal.Ticks);
    }

    /// <summary>
    /// A stale entry, whether expired or built from a different file version, is removed and
    /// reported as a miss.
    /// </summary>
    private static bool TryGetCachedTable(string key, string path, out DataTable table)
    {
        table = null!;
        if (!ReadCache.TryGetValue(key, out var entry))
            return false;
        // OfflineFileVersion is a record, so != compares all four stamps by value.
        if (entry.ExpiresAtUtc <= DateTime.UtcNow || entry.Version != ReadFileVersion(path))
        {
            ReadCache.TryRemove(key, out _);
            return false;
        }
        table = entry.Data;
        return true;
    }

    /// <summary>
    /// The version is taken at store time, after the table has been loaded.
    /// </summary>
    private static void StoreCachedTable(string key, string path, DataTable table) =>
        ReadCache[key] = new OfflineReadCacheEntry(ReadFileVersion(path), DateTime.UtcNow.Add(ReadCacheLifetime), table);

    /// <summary>
    /// Normalizes path and table the same way ReadTable does, so the key matches the one used when
    /// caching.
    /// </summary>
    private static void InvalidateReadCache(string path, string table) =>
        ReadCache.TryRemove(ReadCacheKey(Path.GetFullPath(path), SafeName(table)), out _);

    /// <summary>
    /// With no provider, merges the table lists of every provider database and removes duplicate
    /// names; a provider with no database contributes nothing.
    /// </summary>
    public static IReadOnlyList<string> ListTables(BaseController controller, string company, string provider = "")
    {
        if (string.IsNullOrWhiteSpace(provider)) return Providers.SelectMany(p => ListTables(controller, company, p)).Distinct().ToArray();
        var path = DatabasePath(controller, company, provider);
        if (!File.Exists(path)) return [];
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
        connection.Open();
        return ListTables(connection);
    }

    /// <summary>
    /// Returns null when the database or table does not exist. Prefers the newest _erp_sync entry
    /// for the table, matched case-insensitively; otherwise it derives the last sync and row count
    /// from the table itself.
    /// </summary>
    public static ErpOfflineTableStatus? GetTableSyncStatus(BaseController controller, string company, string tableName)
    {
        var path = DatabasePath(controller, company, TableProvider(tableName));
        var table = SafeName(tableName);
        if (!File.Exists(path)) return null;
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
        connection.Open();
        if (!ListTables(connection).Contains(table, StringComparer.OrdinalIgnoreCase)) return null;
        using (var meta = connection.CreateCommand())
        {
            meta.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='_erp_sync'";
            if (Convert.ToInt32(meta.ExecuteScalar()) > 0)
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = """
SELECT table_name,last_sync,row_count,last_error
FROM _erp_sync WHERE lower(table_name)=lower(@table) ORDER BY last_sync DESC LIMIT 1
""";
                    command.Parameters.AddWithValue("@table", table);
                    using var reader = command.ExecuteReader();
                    if (reader.Read())
                        return new ErpOfflineTableStatus(reader.IsDBNull(0) ? table : reader.GetString(0), reader.IsDBNull(1) ? "" : reader.GetString(1), reader.IsDBNull(2) ? 0 : reader.GetInt32(2), reader.IsDBNull(3) ? "" : reader.GetString(3));
                }
        }
        using var stats = connection.CreateCommand();
        // Fallback: the latest _erp_synced_at and the row count; an empty table gives an empty
        // date and 0.
        stats.CommandText = "SELECT MAX(_erp_synced_at),COUNT(*) FROM " + Q(table);
        using var statReader = stats.ExecuteReader();
        return statReader.Read() ? new ErpOfflineTableStatus(table, statReader.IsDBNull(0)?"":statReader.GetString(0), statReader.IsDBNull(1)?0:statReader.GetInt32(1), "") : new ErpOfflineTableStatus(table, "", 0, "");
    }

    /// <summary>
    /// Proposes joins between tables of one database from column names alone. Each table pair is
    /// compared once, candidate columns are scored by RelationshipScore, and scores below 70 are
    /// dropped. The top 50 by confidence are returned; with no provider, each provider's list is
    /// capped separately and then concatenated.
    /// </summary>
    public static IReadOnlyList<object> SuggestRelationships(BaseController controller, string company, string provider = "")
    {
        if (string.IsNullOrWhiteSpace(provider)) return Providers.SelectMany(p => SuggestRelationships(controller, company, p)).ToArray();
        var path = DatabasePath(controller, company, provider);
        if (!File.Exists(path)) return [];
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
        connection.Open();
        var tables = ListTables(connection);
        var suggestions = new List<object>();
        for (var left=0;left<tables.Count;left++)
            for (var right=left+1;right<tables.Count;right++)
            {
                var leftColumns = GetColumns(connection,tables[left]).Where(IsRelationColumn).ToList();
                var rightColumns = GetColumns(connection,tables[right]).Where(IsRelationColumn).ToList();
                foreach (var a in leftColumns) foreach (var b in rightColumns)
                {
                    var score = RelationshipScore(a,b);
                    if (score >= 70) suggestions.Add(new{source_table=tables[left],source_column=a,target_table=tables[right],target_column=b,confidence=score, cardinality="N:1 (validar)"});
                }
            }
        // The suggestions are anonymous objects, so confidence is read back through reflection for
        // sorting.
        return suggestions.OrderByDescending(x=>(int)x.GetType().GetProperty("confidence")!.GetValue(x)!).Take(50).ToList();
    }

    /// <summary>
    /// Key columns used when a schedule has none. Conta Azul uses "id" only when that column is
    /// present. Other providers use the catalog's PreferredKeys that exist in the data after
    /// Normalize, so "produto.id" matches a column named "ProdutoId". Providers absent from
    /// Endpoints, such as Cobli, get an empty array, which makes RowHash use all columns.
    /// </summary>
    private static string[] scheduleKeyFallback(ErpOfflineSchedule schedule, DataTable data)
    {
        if (NormalizeProvider(schedule.Provider) == "contaazul")
            // Conta Azul has several resource families; only a real "id" is a safe fallback.
            return data.Columns.Contains("id") ? ["id"] : [];
        var definition = Endpoints.FirstOrDefault(x => x.Provider == NormalizeProvider(schedule.Provider) && x.Key == schedule.EndpointKey);
        return definition?.PreferredKeys.Where(k => data.Columns.Cast<DataColumn>().Any(c => Normalize(c.ColumnName) == Normalize(k))).ToArray() ?? [];
    }

    /// <summary>
    /// Hashes the chosen columns, ordered by name, as "name=value" pairs joined with the U+001F
    /// separator. For key id with value 42 the text is "id=42", and the lowercase SHA-256 hex of
    /// that text is the row key. When no key name matches a column, every column is hashed.
    /// </summary>
    private static string RowHash(DataRow row, IEnumerable<DataColumn> all, IEnumerable<string> preferred)
    {
        var keys = preferred.Select(Normalize).ToHashSet();
        var used = all.Where(c => keys.Count == 0 || keys.Contains(Normalize(c.ColumnName))).ToList();
        if (used.Count == 0) used = all.ToList();
        // Sorting makes the hash independent of column order, and the separator keeps adjacent
        // pairs from running together; DBNull converts to an empty string.
        var text = string.Join("\u001F", used.OrderBy(c=>c.ColumnName).Select(c => c.ColumnName + "=" + Convert.ToString(row[c])));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Records the latest sync per schedule in _erp_sync, optionally inside the caller's
    /// transaction. On conflict only table_name, last_sync, row_count and last_error change, so
    /// provider and endpoint_key keep their first values.
    /// </summary>
    private static void WriteSyncStatus(SqliteConnection connection, ErpOfflineSchedule schedule, string table, int count, string? error, SqliteTransaction? transaction = null)
    {
        using var ddl = connection.CreateCommand();
        ddl.Transaction = transaction;
        ddl.CommandText = "CREATE TABLE IF NOT EXISTS _erp_sync (schedule_id TEXT PRIMARY KEY, provider TEXT, endpoint_key TEXT, table_name TEXT, last_sync TEXT, row_count INTEGER, last_error TEXT);";
        ddl.ExecuteNonQuery();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // VALUES is positional and must follow the column order of the CREATE TABLE above.
        command.CommandText = "INSERT INTO _erp_sync VALUES (@id,@p,@e,@t,@d,@c,@x) ON CONFLICT(schedule_id) DO UPDATE SET last_sync=@d,row_count=@c,last_error=@x,table_name=@t;";
        command.Parameters.AddWithValue("@id", schedule.Id);
        command.Parameters.AddWithValue("@p", schedule.Provider);
        command.Parameters.AddWithValue("@e", schedule.EndpointKey);
        command.Parameters.AddWithValue("@t", table);
        command.Parameters.AddWithValue("@d", DateTimeOffset.Now.ToString("O"));
        command.Parameters.AddWithValue("@c", count);
        command.Parameters.AddWithValue("@x", (object?)error ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists user tables only; names starting with "_" (sync and schema metadata) and JSON stage
    /// tables are excluded.
    /// </summary>
    private static List<string> ListTables(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND substr(name,1,1) <> '_' AND substr(name,1,11) <> 'json_stage_' ORDER BY name";
        using var reader = command.ExecuteReader(); var result = new List<string>();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    private static HashSet<string> GetColumns(SqliteConnection connection, string table, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "PRAGMA table_info(" + Q(table) + ")";
        using var reader = command.ExecuteReader(); var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) result.Add(reader.GetString(1)); return result;
    }

    /// <summary>
    /// After Normalize, matches "id" itself, names ending in "id" such as "cliente_id", and names
    /// starting or ending with "codigo".
    /// </summary>
    private static bool IsRelationColumn(string value) { var n=Normalize(value); return n=="id"||n.EndsWith("id")||n.StartsWith("codigo")||n.EndsWith("codigo"); }
    /// <summary>
    /// Identical normalized names other than "id" score 96 ("codigo_cliente" vs "CodigoCliente").
    /// "id" against a name ending in "id" scores 78 ("id" vs "produto_id"). Names that differ but
    /// become equal once "codigo" is removed score 88 ("codigoproduto" vs "produtocodigo").
    /// Everything else scores 0.
    /// </summary>
    private static int RelationshipScore(string left, string right) { var a=Normalize(left); var b=Normalize(right); if(a==b && a!="id") return 96; if((a=="id" && b.EndsWith("id"))||(b=="id"&&a.EndsWith("id"))) return 78; return a.Replace("codigo","")==b.Replace("codigo","") && a!=b ? 88 : 0; }
    /// <summary>
    /// Nullable types map like their underlying type; DateTime and any other unlisted type become
    /// TEXT.
    /// </summary>
    private static string SqliteColumnType(Type type) { type=Nullable.GetUnderlyingType(type)??type; if(type==typeof(bool)||type==typeof(byte)||type==typeof(short)||type==typeof(int)||type==typeof(long)) return "INTEGER"; if(type==typeof(float)||type==typeof(double)||type==typeof(decimal)) return "REAL"; if(type==typeof(byte[])) return "BLOB"; return "TEXT"; }
    /// <summary>
    /// Dates are stored as round-trip "O" text, decimals as double, booleans as 1 or 0, and null or
    /// DBNull as SQL NULL; other values pass through unchanged.
    /// </summary>
    private static object SqliteValue(object? value) { if(value == null || value == DBNull.Value) return DBNull.Value; if(value is DateTime d) return d.ToString("O"); if(value is DateTimeOffset o) return o.ToString("O"); if(value is decimal m) return Convert.ToDouble(m); if(value is bool b) return b?1:0; return value; }
    /// <summary>
    /// Drops every character that is not an ASCII letter or digit and lowercases the rest, so
    /// "produto.id", "Produto_Id" and "produtoId" all become "produtoid".
    /// </summary>
    private static string Normalize(string? value) => Regex.Replace(value ?? "", "[^a-z0-9]", "", RegexOptions.IgnoreCase).ToLowerInvariant();
    /// <summary>
    /// Replaces characters outside A-Z, a-z, 0-9 and underscore with "_", trims underscores at both
    /// ends, and uses "dados" when nothing remains. It then prefixes "t_" before a leading digit
    /// and cuts the result to 60 characters, so "123 itens" becomes "t_123_itens".
    /// </summary>
    public static string SafeName(string? value) { var value2=Regex.Replace(value ?? "", "[^A-Za-z0-9_]", "_").Trim('_'); if(string.IsNullOrEmpty(value2)) value2="dados"; if(char.IsDigit(value2[0])) value2="t_"+value2; if(value2.Length <= 60) return value2; return value2[..60]; }
    /// <summary>
    /// Quotes an identifier for SQL and doubles embedded quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Lengths and last-write ticks of the database and its WAL file.
    /// </summary>
    private sealed record OfflineFileVersion(long DatabaseLength, long DatabaseWriteTicks, long WalLength, long WalWriteTicks);

    /// <summary>
    /// A cached table, the file version it was read from, and its UTC expiry.
    /// </summary>
    private sealed record OfflineReadCacheEntry(
        OfflineFileVersion Version,
        DateTime ExpiresAtUtc,
        DataTable Data);

    /// <summary>
    /// A missing file reports (0, 0), so a WAL file that appears or disappears also changes the
    /// version.
    /// </summary>
    internal static (long Length,long Ticks) FileStamp(string file){var f=new FileInfo(file);return f.Exists?(f.Length,f.LastWriteTimeUtc.Ticks):(0,0);}
}
