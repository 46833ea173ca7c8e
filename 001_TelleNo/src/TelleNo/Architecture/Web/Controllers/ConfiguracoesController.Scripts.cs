/*
 * Converts the application's SQLite databases for SQL Server and serves a few maintenance
 * endpoints. Scripts writes one CREATE TABLE script per database into the temp folder through
 * criaSQL and MapSqliteTypeToSqlServer, DownloadScript zips those files, and Scriptstransferir
 * reads every table's rows and sends them to a SQL Server connection string as batched INSERT
 * statements built by GerarInsertScriptsEmLotes. The same eleven database names appear in three
 * actions, and two of them map each list index to a connection string through a switch, so names
 * and cases must stay in the same order. The remaining members return log files as text, clear an
 * image key, report the OS version, and look for a systemd service whose name contains "biwebia"
 * to derive the application's base directory.
 */
using Microsoft.AspNetCore.Mvc; 
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConfiguracoesController : BaseController
    {

        /// <summary>
        /// Copies all rows of the eleven SQLite databases into the SQL Server database given by
        /// connectionString. It refuses unless the value cread returns for key scriptstestados in
        /// config.ini equals chave, and it sends inserts only when chave is "sql" in any letter
        /// case; other keys read the data and build scripts without executing them. On success it
        /// writes chave under scriptstransferidos through cwrite; any collected error returns false
        /// with the messages instead.
        /// </summary>
        [HttpPost]
        public IActionResult Scriptstransferir([FromBody] IConfigInput IConfig)
        {
            if (cread(mpathr() + "/config.ini", "scriptstestados", "", 0) != IConfig.chave)
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, "Os scripts precisam ser testados!"));
            }
            // Index i of this list names the database whose connection string the switch below
            // picks for the same i, so reordering one without the other attaches the wrong name to
            // error messages.
            string[] dbList = "Aplicativos,CenariosBI,Conexoes,Config,DicionarioBI,Empresas,estatistica,Favoritos,permissoes,User,Usuarios_Projetos".Split(',');
            string sbRetorno = IConfig.connectionString;
            StringBuilder sb = new StringBuilder();
            using (SqlConnection connection = new SqlConnection(sbRetorno))
            {
                connection.Open();
                for (int i = 0; i < dbList.Length; i++)
                {
                    // Indexes 6 and 8 build SQLite "Data Source" strings directly, the second
                    // pointing at a BIWebIAdb folder one level above mpathr(); the empty default
                    // is not reached while the list holds eleven names.
                    string connectionString = i switch
                    {
                        0 => fconexaoap(),
                        1 => fconexaocen(),
                        2 => fconexaocon(),
                        3 => fconexaoc(),
                        4 => fconexaodic(),
                        5 => fconexaoemp(),
                        6 => "Data Source = " + mdbpathes(),
                        7 => fconexaof(),
                        8 => "Data Source =" + mpathr() + "/../BIWebIAdb/Permissoes.db;",
                        9 => fconexaou(),
                        10 => fconexaoup(),
                        _ => "",
                    };
                    // Any failure for one database is caught here and recorded with that
                    // database's name, and the break stops the loop, so databases after it are not
                    // copied.
                    try
                    {
                        using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString))
                        {
                            dbConnection.Open();
                            // Lists the user tables; SQLite's internal tables start with sqlite_
                            // and are left out.
                            SQLiteCommand queryTables = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';", dbConnection);
                            using (SQLiteDataReader tableReader = queryTables.ExecuteReader())
                            {
                                while (tableReader.Read())
                                {
                                    string tableName = tableReader["name"].ToString();
                                    // Lendo os dados da tabela
                                    DataTable dataTable = ExecutaSQLDataTable($"SELECT * FROM {tableName}", connectionString, "sqlite", "", "", 0, null, "");
                                    // Tables that come back null or without rows produce no INSERT
                                    // at all.
                                    if (dataTable != null && dataTable.Rows.Count > 0)
                                    {
                                        // Gera scripts em lotes
                                        List<string> sqlScripts = GerarInsertScriptsEmLotes(dataTable, tableName, batchSize: 1000);

                                        // Executa cada lote
                                        foreach (string sql in sqlScripts)
                                        {
                                            // Lowercased, so "SQL" and "Sql" also select the SQL
                                            // Server path; a null chave stays null and matches
                                            // nothing.
                                            string nomebanco = IConfig.chave?.ToLower();

                                            if (nomebanco == "sql")
                                            {
                                              try{
                                                // The catch records which table failed and rethrows,
                                                // so the outer catch adds a second line naming the
                                                // database, and the remaining batches and tables of
                                                // that database are skipped.
                                                rodascalar(sql, sbRetorno, IConfig.chave);
                                              } catch (Exception ex)
                                               {
                                               sb.AppendLine($"Erro ao inserir [{tableName}]: {ex.Message}");
                                               throw;
                                               }

                                            }

                                        }
                                       
                                    }
                                }
                            } 
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"Erro no banco {dbList[i]}: {ex.Message}");
                       break;
                    }
                }
                // Any text in sb means at least one error, so the success marker is written only
                // when every database finished without an exception.
                if (sb.Length > 0)
                {
                    return Json(new RespostaStatusMensagem<bool, string>(false, sb.ToString()));
                }
                else {
                 cwrite(mpathr() + "/config.ini", "scriptstransferidos", IConfig.chave, mpath(""));
                }
                
             return Json(new RespostaStatus<bool>(true));
            }
        }

        /// <summary>
        /// Turns the rows of a DataTable into INSERT ... VALUES statements of at most batchSize
        /// rows each, one string per batch, meant to be executed in order. Example with 2500 rows
        /// and batchSize 1000: Math.Ceiling(2.5) gives 3 batches covering rows 0-999, 1000-1999 and
        /// 2000-2499. A null or empty table yields an empty list.
        /// </summary>
        public List<string> GerarInsertScriptsEmLotes(DataTable dt, string tableName, int batchSize = 1000)
        {
            List<string> scripts = new List<string>();

            if (dt == null || dt.Rows.Count == 0)
                return scripts;
            
            // A column is dropped when its lowercased name contains any of these fragments
            // anywhere, not only when equal, so a column named "combinado" is dropped because it
            // contains "bin"; byte[] columns are dropped by type as well.
            string[] colunasInvalidas = { "logo", "ordem", "imagem", "blob", "bin", "hash", "binary","script" };

            // Filtra colunas válidas
            var colunasValidas = dt.Columns.Cast<DataColumn>()
                .Where(c =>
                {
                    string nome = c.ColumnName.ToLowerInvariant();
                    return c.DataType != typeof(byte[]) && !colunasInvalidas.Any(invalida => nome.Contains(invalida));
                })
                .ToList();
            int totalLinhas = dt.Rows.Count;
            // Dividing as double before rounding up keeps the final partial batch, which integer
            // division would lose.
            int batchCount = (int)Math.Ceiling((double)totalLinhas / batchSize);

            for (int batch = 0; batch < batchCount; batch++)
            {
                int start = batch * batchSize;
                int end = Math.Min(start + batchSize, totalLinhas);

                StringBuilder sb = new StringBuilder();
                // The column list comes from the filtered columns, so each VALUES tuple below must
                // list the same columns in the same order.
                sb.AppendLine($"INSERT INTO [{tableName}] ({string.Join(", ", colunasValidas.Select(c => "[" + c.ColumnName + "]"))})");
                sb.AppendLine("VALUES");

                for (int i = start; i < end; i++)
                {
                    DataRow row = dt.Rows[i];

                    List<string> valoresLinha = new List<string>();

                    foreach (var col in colunasValidas)
                    {
                        object val = row[col];

                        // DBNull becomes the unquoted NULL keyword.
                        if (val == DBNull.Value)
                        {
                            valoresLinha.Add("NULL");
                        }
                        else if (col.DataType == typeof(string) || col.DataType == typeof(DateTime))
                        {
                            // Strings and dates are quoted with each single quote doubled, so it's
                            // becomes 'it''s'; DateTime values use their default ToString text.
                            string str = val.ToString().Replace("'", "''");
                            valoresLinha.Add($"'{str}'");
                        }
                        else if (col.DataType == typeof(bool))
                        {
                            // bool is written as 1 or 0, since SQL Server has no boolean literal;
                            // the cast expects the column type to be exactly bool.
                            valoresLinha.Add((bool)val ? "1" : "0");
                        }
                        else
                        {
                            // Numbers and other types use the invariant culture, so 3.5 stays
                            // "3.5" rather than a culture-specific "3,5" that SQL would read as
                            // two values.
                            valoresLinha.Add(Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }

                    sb.Append("    (" + string.Join(", ", valoresLinha) + ")");
                    // Every row but the last in the batch ends with a comma; the last closes the
                    // statement with a semicolon.
                    sb.AppendLine(i < end - 1 ? "," : ";");
                }

                scripts.Add(sb.ToString());
            }

            return scripts;
        }

        /// <summary>
        /// Writes a CREATE TABLE script for each of the eleven databases when chave is "sql" in any
        /// letter case, collecting what criaSQL returns. Because criaSQL returns an empty string on
        /// success and a newline is appended for each database anyway, sb is non-empty whenever
        /// chave is "sql", so the JSON branch is taken with blank lines plus any error texts; the
        /// View is returned only for other keys.
        /// </summary>
        [HttpPost]
        public IActionResult Scripts([FromBody] IConfigInput IConfig)
        {
            string databases = "Aplicativos,CenariosBI,Conexoes,Config,DicionarioBI,Empresas,estatistica,Favoritos,permissoes,User,Usuarios_Projetos";
            string[] dbList = databases.Split(",");
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < dbList.Length; i++)
            {
                string sbRetorno;
                // Same index-to-connection mapping as in Scriptstransferir; both switches must
                // keep the order of dbList.
                sbRetorno = i switch
                {
                    0 => fconexaoap(),
                    1 => fconexaocen(),
                    2 => fconexaocon(),
                    3 => fconexaoc(),
                    4 => fconexaodic(),
                    5 => fconexaoemp(),
                    6 => "Data Source = " + mdbpathes(),
                    7 => fconexaof(),
                    8 => "Data Source =" + mpathr() + "/../BIWebIAdb/Permissoes.db;",
                    9 => fconexaou(),
                    10 => fconexaoup(),
                    _ => "",
                };

                string istr = IConfig.chave?.ToLower();
                if(istr == "sql")
                {
                  sb.Append(criaSQL(sbRetorno) + "\n");
                }

            }

            if (sb.Length > 0)
            {
                return Json(new RespostaStatusMensagem<bool, string>(true, sb.ToString()));
            }
            else
            {
                return View();
            }
        }

        /// <summary>
        /// Packs the .sql files that criaSQL left in the temp folder into scripts_all.zip and
        /// returns it as a download. A file is included only when temp/&lt;name&gt;.sql exists for
        /// a name in the list, and it is stored as script_&lt;name&gt;.sql; criaSQL names files
        /// after the database file, so a database file whose name differs from its list entry is
        /// not picked up.
        /// </summary>
        public IActionResult DownloadScript()
        {
            string zipPath = mpathr() + "/temp/scripts_all.zip";
            // Remove o zip antigo se existir
            if (System.IO.File.Exists(zipPath))
                System.IO.File.Delete(zipPath);
            // Compacta os arquivos atuais
            string databases = "Aplicativos,CenariosBI,Conexoes,Config,DicionarioBI,Empresas,estatistica,Favoritos,permissoes,User,Usuarios_Projetos";
            string[] dbList = databases.Split(",");
            // ZipFile.Open in Create mode fails on an existing file, which is why the earlier zip
            // is deleted before this call.
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (int i = 0; i < dbList.Length; i++)
                {
                    string sqlPath = Path.Combine(mpathr(), "temp", dbList[i] + ".sql");
                    if (System.IO.File.Exists(sqlPath))
                    {
                        archive.CreateEntryFromFile(sqlPath, "script_" + dbList[i] + ".sql");
                    }
                }
            }
            // The archive is created even when no .sql file exists, so this branch then returns a
            // zip with no entries rather than NotFound.
            if (System.IO.File.Exists(zipPath))
            {
                byte[] fileBytes = System.IO.File.ReadAllBytes(zipPath);
                return File(fileBytes, "application/zip", "scripts_all.zip");
            }
            else
            {
                return NotFound("Arquivo não encontrado.");
            }
        }

        public string criaSQL(string sqliteConnectionString)
        {
            var builder = new SQLiteConnectionStringBuilder(sqliteConnectionString);
            // DataSource is the file path from the connection string, and its name without
            // extension becomes the output file name.
            string databasePath = builder.DataSource;

            string databaseName = Path.GetFileNameWithoutExtension(databasePath); // "Aplicativos"

            try
            {

                string outputSqlPath = Path.Combine(mpathr(), "temp", databaseName + ".sql");

                StringBuilder sqlBuilder = new StringBuilder();

                using (SQLiteConnection connection = new SQLiteConnection(sqliteConnectionString))
                {
                    connection.Open();

                    // Consultar tabelas
                    SQLiteCommand queryTables = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';", connection);
                    using (SQLiteDataReader tableReader = queryTables.ExecuteReader())
                    {
                        while (tableReader.Read())
                        {
                            string tableName = tableReader["name"].ToString();

                            StringBuilder tableSql = new StringBuilder();
                            List<string> columnDefinitions = new List<string>();
                            List<string> primaryKeys = new List<string>();

                            // Consultar colunas
                            SQLiteCommand queryColumns = new SQLiteCommand($"PRAGMA table_info([{tableName}]);", connection);
                            using (SQLiteDataReader colReader = queryColumns.ExecuteReader())
                            {
                                while (colReader.Read())
                                {
                                    string colName = colReader["name"].ToString();
                                    string sqliteType = colReader["type"].ToString();
                                    // notnull is 1 when the column is declared NOT NULL in SQLite.
                                    bool notNull = Convert.ToInt32(colReader["notnull"]) == 1;
                                    string defaultValue = colReader["dflt_value"]?.ToString();
                                    int isPrimaryKey = Convert.ToInt32(colReader["pk"]);

                                    if (isPrimaryKey > 0)
                                    {
                                        primaryKeys.Add(colName);

                                    }

                                    // Key columns are forced NOT NULL, as SQL Server requires for
                                    // PRIMARY KEY columns.
                                    if(isPrimaryKey > 0)
                                        notNull = true;

                                    // Passing the key flag makes text key columns NVARCHAR(450)
                                    // instead of NVARCHAR(MAX), which SQL Server cannot use as an
                                    // index key.
                                    string sqlServerType = MapSqliteTypeToSqlServer(sqliteType, isPrimaryKey > 0);

                                    // These name checks are case-sensitive, so they apply only to
                                    // tables named exactly aplicativos and empresas.
                                    if (tableName == "aplicativos" && colName == "modulos_aut")
                                    {
                                        sqlServerType = "NVARCHAR(MAX)";
                                    }
                                    if (tableName == "empresas" && colName == "language")
                                    {
                                        sqlServerType = "NVARCHAR(MAX)";
                                    }
                                    
                                        
                                    StringBuilder columnDef = new StringBuilder();
                                    columnDef.Append($"    [{colName}] {sqlServerType}");
                                    // The SQLite default expression is copied as written, so a
                                    // default of 0 becomes DEFAULT 0 and a quoted 'x' stays
                                    // quoted.
                                    if (!string.IsNullOrEmpty(defaultValue))
                                        columnDef.Append($" DEFAULT {defaultValue}");
                                    columnDef.Append(notNull ? " NOT NULL" : " NULL");

                                    columnDefinitions.Add(columnDef.ToString());
                                }
                            }

                            // Criar SQL para a tabela
                            tableSql.AppendLine($"CREATE TABLE {tableName} (");
                            tableSql.AppendLine(string.Join(",\n", columnDefinitions));

                            if (primaryKeys.Count > 0)
                            {
                                tableSql.AppendLine($",\n    PRIMARY KEY ({string.Join(", ", primaryKeys.Select(c => $"[{c}]"))})");
                            }

                            tableSql.AppendLine(");\n");

                            sqlBuilder.AppendLine(tableSql.ToString());
                        }
                    }
                }

                // Salvar o SQL gerado
                Directory.CreateDirectory(Path.Combine(mpathr(), "temp"));
                // The file is overwritten on each run, so calling Scripts again replaces earlier
                // output.
                System.IO.File.WriteAllText(outputSqlPath, sqlBuilder.ToString(), Encoding.UTF8);
                return "";
            }
            catch (Exception ex)
            {
                return "Erro ao gerar script: " + databaseName + " : " + ex.Message;
            }
        }

        /// <summary>
        /// Maps a declared SQLite type to a SQL Server type by substring tests checked in order,
        /// following the same substring order as SQLite's type affinity rules. Examples: "BIGINT"
        /// gives INT, "VARCHAR(50)" gives NVARCHAR(MAX), "DOUBLE PRECISION" gives FLOAT, and
        /// "DATETIME" or an empty type matches nothing and falls back to NVARCHAR(MAX). For key
        /// columns a text type becomes NVARCHAR(450), since 450 two-byte characters fill SQL
        /// Server's 900-byte index key limit; integer key types fall through to INT.
        /// </summary>
        public string MapSqliteTypeToSqlServer(string sqliteType, bool isPrimaryKey = false)
        {
            sqliteType = sqliteType.ToLowerInvariant();

            if (isPrimaryKey)
            {
                // Para PRIMARY KEY, usamos tamanho máximo permitido
                if (sqliteType.Contains("char") || sqliteType.Contains("clob") || sqliteType.Contains("text"))
                    return "NVARCHAR(450)";
            }

            // Em todos os outros casos
            return sqliteType switch
            {
                _ when sqliteType.Contains("int") => "INT",
                _ when sqliteType.Contains("char") || sqliteType.Contains("clob") || sqliteType.Contains("text") => "NVARCHAR(MAX)",
                _ when sqliteType.Contains("blob") => "VARBINARY(MAX)",
                _ when sqliteType.Contains("real") || sqliteType.Contains("floa") || sqliteType.Contains("doub") => "FLOAT",
                _ when sqliteType.Contains("numeric") || sqliteType.Contains("dec") => "DECIMAL(18,2)",
                _ => "NVARCHAR(MAX)",
            };
        }


        /// <summary>
        /// Clears the entry named chave in config_imagens.ini by writing an empty value through
        /// cwrite; a null chave becomes an empty key name. The response always reports success.
        /// </summary>
        [HttpPost]
        public ActionResult removerimagem([FromBody] IConfigInput IConfig)
        {
            string chave = IConfig.chave ?? string.Empty;
            string dirBase = mpathr() + "/config_imagens.ini";
            cwrite(dirBase, chave, "", mpath(""));
            return Json(new RespostaStatus<bool>(true));
        }

        /// <summary>
        /// Returns the log_whats file for the current month, named with the six-digit year and
        /// month, as plain text under a header line. A missing file gives empty text, and a read
        /// error keeps the lines read so far.
        /// </summary>
        public ActionResult GetLogWhats()
        {
            string ret = "";
            string datai;
            string logFile;
            // DateTime.Now uses the server's local clock, so the file name switches month at local
            // midnight.
            datai = DateTime.Now.ToString("yyyyMM");

            logFile = mpathr() + "/log/log_whats_" + datai + ".log";
            if (System.IO.File.Exists(logFile))
            {
                try
                {
                    ret += "Log Whats\n";
                    // Encoding.Default is UTF-8 on .NET Core and later.
                    var loge = new StreamReader(logFile, Encoding.Default);
                    while (loge.Peek() != -1)
                    {
                        ret = ret + loge.ReadLine() + "\n";
                    }
                    loge.Close();
                }
                catch (Exception ex)
                { }
            }
            return Content(ret);
        }

        /// <summary>
        /// Returns today's job_notif_ log, named with day, month and year, under a "Log Alertas"
        /// header. The header is added before the file is opened, so a missing file yields just the
        /// header: StreamReader throws and the empty catch swallows it.
        /// </summary>
        public ActionResult GetLogjob()
        {
            string ls = "job_notif_";
            string nomearq, logFile;
            nomearq = ls + DateTime.Now.Date.ToString("dd_MM_yyyy");
            if (String.IsNullOrEmpty(nomearq.Trim()))
            {
                nomearq = "geral";
            }
            string ret = "";
            try
            {
                ret += "Log Alertas\n";
                string s = nomearq;
                var loge = new StreamReader(mpathr() + "/log/log_" + s + ".txt", Encoding.Default);
                while (loge.Peek() != -1)
                {
                    ret = ret + loge.ReadLine() + "\n";
                }
                loge.Close();
            }
            catch (Exception ex)
            { }
            return Content(ret);
        }

        /// <summary>
        /// Concatenates up to four logs in fixed order: the user's own log, log_geral,
        /// log_conexao_erro and Error.log, each behind its own header line. Each file is read only
        /// if it exists, and a read failure keeps the text already collected.
        /// </summary>
        public ActionResult GetUserLog(string userId)
        {
            string ret = "";
            string logFile = "";
            logFile = mpathr() + "/log/log_" + userId + ".txt";
            // userId is part of the path, so the user log is read only when EstaDentroDaPasta
            // confirms the resolved path stays inside the log folder; a userId such as "../x"
            // resolves outside and is skipped. The other three files use fixed names.
            if (EstaDentroDaPasta(logFile, mpathr() + "/log") && System.IO.File.Exists(logFile))
            {
                try
                {
                    ret = ret + "Log usuario: " + userId + "\n";
                    var loge = new StreamReader(logFile, Encoding.Default);
                    while (loge.Peek() != -1)
                    {
                        ret = ret + loge.ReadLine() + "\n";
                    }
                    loge.Close();
                }
                catch (Exception ex)
                { }
            }
            logFile = mpathr() + "/log/log_geral.txt";
            if (System.IO.File.Exists(logFile))
            {
                try
                {
                    ret += "\n*** Log GERAL\n";
                    var loge = new StreamReader(logFile, Encoding.Default);
                    while (loge.Peek() != -1)
                    {
                        ret = ret + loge.ReadLine() + "\n";
                    }
                    loge.Close();
                }
                catch (Exception ex)
                { }
            }

            logFile = mpathr() + "/log/log_conexao_erro.txt";
            if (System.IO.File.Exists(logFile))
            {
                try
                {
                    ret += "\n*** Log Conexão \n";
                    var loge = new StreamReader(logFile, Encoding.Default);
                    while (loge.Peek() != -1)
                    {
                        ret = ret + loge.ReadLine() + "\n";
                    }
                    loge.Close();
                }
                catch (Exception ex)
                {
                    // Unlike the first two logs, read errors here are reported through respwrite
                    // instead of being ignored.
                    respwrite("Erro ao exibir o LOG: " + ex.Message, false);
                }
            }

            logFile = mpathr() + "/log/Error.log";
            if (System.IO.File.Exists(logFile))
            {
                try
                {
                    ret += "\n*** Log ERROR aplicação \n";
                    var loge = new StreamReader(logFile, Encoding.Default);
                    while (loge.Peek() != -1)
                    {
                        ret = ret + loge.ReadLine() + "\n";
                    }
                    loge.Close();
                }
                catch (Exception ex)
                {
                    respwrite("Erro ao exibir o LOG: " + ex.Message, false);
                }
            }
            return Content(ret);
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath, which collapses ".." segments, then tests
        /// whether the file path starts with the folder path. The trailing separator appended to
        /// the folder keeps a sibling such as log2 from matching log. The comparison is ordinal and
        /// case-sensitive, and a path that cannot be resolved counts as outside.
        /// </summary>
        private static bool EstaDentroDaPasta(string caminho, string pasta)
        {
            try
            {
                string completo = Path.GetFullPath(caminho);
                string baseDir = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return completo.StartsWith(baseDir, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public class PropSSH {
         public string? username {get; set; }
         public string? pastaBI { get; set; }
         public string? serviceName { get; set; }
         public string? password { get;set; }
        }

        /// <summary>
        /// Request body shared by the actions above: chave is the gate value and database-kind key
        /// for the script actions and the key to clear in removerimagem, while connectionString is
        /// the SQL Server target of Scriptstransferir.
        /// </summary>
        public class IConfigInput
        {
            public string? chave { get; set; }
            public string? valor { get; set; }
            public string? connectionString { get; set; }
        }
        public class IConfig
        {

            public string? dados { get; set; }
        }

        /// <summary>
        /// Returns the PRETTY_NAME value from /etc/os-release on Linux, "Not Linux" elsewhere, and
        /// an error text if the file cannot be read.
        /// </summary>
        public static string GetLinuxVersion()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return "Not Linux";

            try
            {
                var lines = System.IO.File.ReadAllLines("/etc/os-release");
                foreach (var line in lines)
                {
                    // Only the text between the first and second '=' is kept, with surrounding
                    // double quotes trimmed, so PRETTY_NAME="Example Linux 1.0" yields Example
                    // Linux 1.0.
                    if (line.StartsWith("PRETTY_NAME="))
                        return line.Split('=')[1].Trim('"');
                }
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }

            return "Unknown Linux Version";
        }


        /// <summary>
        /// On Windows returns OSDescription together with the version number from
        /// Environment.OSVersion; on any other platform returns "Not Windows".
        /// </summary>
        public static string GetOSVersion()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Obtém a versão do sistema operacional Windows
                string version = Environment.OSVersion.Version.ToString();

                // Verifica se o valor retornado em RuntimeInformation.OSDescription
                // pode indicar "Windows Server", mas lembre-se que isso depende do ambiente
                string osDescription = RuntimeInformation.OSDescription; // Exemplo: "Microsoft Windows 10.0.22621"

                // Retorna o nome do sistema operacional e a versão
                return $"Windows ({osDescription}) - Version: {version}";
            }

            return "Not Windows";
        }

        /// <summary>
        /// Result of the service search; every not-found result built below has all other members
        /// null.
        /// </summary>
        public record BiWebIaServiceInfo(
            bool Found,
            string? ServiceName,
            string? UnitFile,
            string? WorkingDirectory,
            string? AppDirBase
        );
        
        /// <summary>
        /// Looks for the application's systemd service, preferring unit files on disk and falling
        /// back to systemctl. Detect is the entry point: FindByUnitFiles returns the first .service
        /// file whose name contains "biwebia", otherwise FindBySystemctl queries systemctl. Both
        /// read WorkingDirectory and pass it to ExtractAppDirBase to get the parent of the
        /// BIWebIALinux folder.
        /// </summary>
        public static class BiWebIaDetector
         {
        /// <summary>
        /// Lists service unit names through bash and systemctl, then runs systemctl show for the
        /// first name containing "biwebia" and parses its Id, FragmentPath and WorkingDirectory
        /// lines. If show fails or prints nothing for one match, the next matching name is tried. A
        /// non-zero exit or an empty list returns a not-found result.
        /// </summary>
        public static BiWebIaServiceInfo FindBySystemctl()
        {
            var (code, output, _) = Run("/bin/bash", "-lc \"systemctl list-unit-files --type=service --no-legend --no-pager | awk '{print $1}'\"");
            if (code != 0 || string.IsNullOrWhiteSpace(output))
                return new BiWebIaServiceInfo(false, null, null, null, null);

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.Contains("biwebia", StringComparison.OrdinalIgnoreCase))
                {
                    // Escape is applied because the unit name is embedded inside a double-quoted
                    // bash -lc argument.
                    var (c2, o2, _) = Run("/bin/bash", $"-lc \"systemctl show {Escape(line)} -p Id -p FragmentPath -p WorkingDirectory\"");
                    if (c2 == 0 && !string.IsNullOrWhiteSpace(o2))
                    {
                        string? id = null, fragment = null, workDir = null;
                        foreach (var l in o2.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (l.StartsWith("Id=", StringComparison.OrdinalIgnoreCase)) id = l[3..].Trim();
                            else if (l.StartsWith("FragmentPath=", StringComparison.OrdinalIgnoreCase)) fragment = l["FragmentPath=".Length..].Trim();
                            else if (l.StartsWith("WorkingDirectory=", StringComparison.OrdinalIgnoreCase)) workDir = l["WorkingDirectory=".Length..].Trim();
                        }

                        var baseDir = ExtractAppDirBase(workDir);
                        // Id is preferred; without it the listed name minus ".service" is used.
                        var svcName = id ?? line.Replace(".service", "", StringComparison.OrdinalIgnoreCase);
                        return new BiWebIaServiceInfo(true, svcName, fragment, workDir, baseDir);
                    }
                }
            }
            return new BiWebIaServiceInfo(false, null, null, null, null);
        }

        // Reusado pelo FileSystem também (para símbolos WorkingDirectory)
        public static string? ReadWorkingDirectoryFromFile(string serviceFile)
        {
            // Returns the trimmed value of the first WorkingDirectory= line, ignoring indentation
            // on each line, or null when there is none.
            foreach (var raw in System.IO.File.ReadAllLines(serviceFile))
            {
                var line = raw.Trim();
                if (line.StartsWith("WorkingDirectory=", StringComparison.OrdinalIgnoreCase))
                    return line["WorkingDirectory=".Length..].Trim();
            }
            return null;
        }

        /// <summary>
        /// Strips a trailing BIWebIALinux folder, with or without a final slash and in any letter
        /// case, and returns what precedes it. Example: "/srv/app/BIWebIALinux/" gives "/srv/app",
        /// while "/srv/app/other" gives null, as does a null or blank input.
        /// </summary>
        public static string? ExtractAppDirBase(string? workingDir)
        {
            if (string.IsNullOrWhiteSpace(workingDir)) return null;
            // Espera algo como /home/usuario/biapp/BIWebIALinux
            // Captura /home/usuario/biapp
            var m = Regex.Match(workingDir.Trim(), @"^(.+)/BIWebIALinux/?$", RegexOptions.IgnoreCase);

            if (m.Success) return m.Groups[1].Value;
            return null;
        }

        /// <summary>
        /// Starts a process without the shell, reads standard output and then standard error to the
        /// end, waits for exit and returns the exit code with both texts.
        /// </summary>
        public static (int ExitCode, string StdOut, string StdErr) Run(string file, string args)
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var p = new Process { StartInfo = psi };
            p.Start();
            string o = p.StandardOutput.ReadToEnd();
            string e = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, o, e);
        }

        /// <summary>
        /// Backslash-escapes double quotes and dollar signs so a value can sit inside a
        /// double-quoted bash string without ending it or being expanded.
        /// </summary>
        private static string Escape(string s) => s.Replace("\"", "\\\"").Replace("$", "\\$");
        
        /// <summary>
        /// Unit files on disk are checked first, and systemctl only when no matching file is found.
        /// </summary>
        public static BiWebIaServiceInfo Detect()
        {
            var byLink = FindByUnitFiles();
            if (byLink.Found) return byLink;

            return FindBySystemctl();         // segunda chance
        }
   /// <summary>
        /// Procura o serviço pelo *arquivo .service* (nome, fragment, WorkingDirectory)
        /// </summary>
        private static BiWebIaServiceInfo FindByUnitFiles()
        {
            // Directories are searched in this order, so a unit in /etc/systemd/system wins over
            // one in the library folders; within a folder, enumeration order decides which match
            // is taken. The [..^8] below removes the eight characters of ".service", so
            // "x-biwebia.service" becomes "x-biwebia".
            string[] dirs = { "/etc/systemd/system", "/usr/lib/systemd/system", "/lib/systemd/system" };

            foreach (var dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;

                foreach (var file in Directory.EnumerateFiles(dir, "*.service"))
                {
                    var fileName = Path.GetFileName(file);            // ex.: biwebia-app.service
                    if (!fileName.Contains("biwebia", StringComparison.OrdinalIgnoreCase)) continue;

                    var workDir = ReadWorkingDirectoryFromFile(file);
                    var baseDir = ExtractAppDirBase(workDir);

                    return new BiWebIaServiceInfo(
                        true,
                        fileName.EndsWith(".service", StringComparison.OrdinalIgnoreCase)
                              ? fileName[..^8]
                              : fileName,
                        file,
                        workDir,
                        baseDir
                    );
                }
            }
            return new BiWebIaServiceInfo(false, null, null, null, null);
        }
   }
}
}
