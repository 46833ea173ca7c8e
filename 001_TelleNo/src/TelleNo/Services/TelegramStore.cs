/*
 * Keeps Telegram bot settings, per-user chat links and seen update ids in a SQLite database,
 * creating its three tables on every connection. Bot rows are stored per company, and the row with
 * an empty company is the fallback that EffectiveBot returns. Token and secret pass through the
 * injected encrypt and decrypt delegates. A user is first saved with a channel, which ties the
 * user to the effective bot. CreateLink then issues a one-time code whose hash Bind later matches
 * to attach a chat id. BeginUpdate and ForgetUpdate record update ids per bot so a repeated id is
 * refused while its record lasts.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;

namespace TelleNo.Services;

public sealed class TelegramStore
{
    private readonly string connectionString;
    /// <summary>
    /// Used only on the Token and Secret columns: encrypt when SaveBot writes them, decrypt when
    /// Bot reads them.
    /// </summary>
    private readonly Func<string, string> encrypt, decrypt;

    public TelegramStore(string connectionString, Func<string, string> encrypt, Func<string, string> decrypt)
    {
        this.connectionString = connectionString;
        this.encrypt = encrypt;
        this.decrypt = decrypt;
    }

    /// <summary>
    /// Returns an opened connection that the caller must dispose, after running the schema script;
    /// the IF NOT EXISTS clauses make repeating it on every call harmless.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(connectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS TelegramBots(Id TEXT PRIMARY KEY, Empresa TEXT NOT NULL UNIQUE COLLATE NOCASE,
 Token TEXT NOT NULL, Secret TEXT NOT NULL, Username TEXT NOT NULL, Enabled INTEGER NOT NULL DEFAULT 0);
CREATE UNIQUE INDEX IF NOT EXISTS IX_TelegramBotUsername ON TelegramBots(Username COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS TelegramUsers(Empresa TEXT NOT NULL COLLATE NOCASE, Login TEXT NOT NULL COLLATE NOCASE,
 BotId TEXT NOT NULL, ChatId TEXT NOT NULL DEFAULT '', Channel TEXT NOT NULL DEFAULT '',
 LinkHash TEXT, LinkExpires INTEGER, PRIMARY KEY(Empresa,Login));
CREATE UNIQUE INDEX IF NOT EXISTS IX_TelegramChat ON TelegramUsers(BotId,ChatId) WHERE ChatId<>'';
CREATE TABLE IF NOT EXISTS TelegramUpdates(BotId TEXT NOT NULL, UpdateId INTEGER NOT NULL, Created INTEGER NOT NULL,
 PRIMARY KEY(BotId,UpdateId));";
        cmd.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// Binds each name/value pair as a parameter so values never enter the SQL text; the caller
    /// disposes the returned command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, string sql,
        params (string Name, object? Value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    /// <summary>
    /// Looks a bot up by id when one is given, otherwise by company, with the company matched
    /// case-insensitively through the column's NOCASE collation. With no arguments it reads the row
    /// whose company is empty, the global bot. Returns null when no row matches.
    /// </summary>
    public TelegramBot? Bot(string company = "", string? id = null)
    {
        using var c = Open();
        using var cmd = Command(c, $"SELECT Id,Empresa,Token,Secret,Username,Enabled FROM TelegramBots WHERE {(
            id == null ? "Empresa=@key" : "Id=@key")}", ("@key", id ?? company));
        using var r = cmd.ExecuteReader();
        // Enabled is stored as 0 or 1, and only 1 reads as true.
        return r.Read() ? new(r.GetString(0), r.GetString(1), decrypt(r.GetString(2)),
            decrypt(r.GetString(3)), r.GetString(4), r.GetInt64(5) == 1) : null;
    }

    /// <summary>
    /// A company without its own row resolves to the global bot; the result is null only when
    /// neither exists.
    /// </summary>
    public TelegramBot? EffectiveBot(string company) => Bot(company) ?? Bot();

    public TelegramBot SaveBot(string company, string token, string username, bool enabled)
    {
        // An existing row keeps its id and secret; a new 32-byte secret (64 hex chars) is
        // generated only on the first save.
        var old = Bot(company);
        var bot = new TelegramBot(old?.Id ?? Guid.NewGuid().ToString("N"), company, token,
            old?.Secret ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), username, enabled);
        using var c = Open();
        // Refuses a username already held by a different company row, compared case-insensitively
        // like the unique username index, so the caller gets this message instead of a constraint
        // failure.
        using var used = Command(c, "SELECT Username FROM TelegramBots WHERE Empresa<>@e AND lower(Username)=lower(@u)",
            ("@e", company), ("@u", username));
        if (used.ExecuteScalar() != null)
            throw new InvalidOperationException("Este bot já está configurado em outro escopo. Use o bot global ou outro bot para esta empresa.");
        // On a company conflict only token, username and enabled change; the stored Id and Secret
        // stay, matching the values already placed in bot.
        using var cmd = Command(c, @"INSERT INTO TelegramBots VALUES(@id,@e,@t,@s,@u,@on)
 ON CONFLICT(Empresa) DO UPDATE SET Token=excluded.Token,Username=excluded.Username,Enabled=excluded.Enabled",
            ("@id", bot.Id), ("@e", company), ("@t", encrypt(token)), ("@s", encrypt(bot.Secret)), ("@u", username), ("@on", enabled ? 1 : 0));
        cmd.ExecuteNonQuery();
        // When the username changes, the chat ids and pending link codes of every user on this bot
        // id are cleared, because they were made against the old username.
        if (old != null && !old.Username.Equals(username, StringComparison.OrdinalIgnoreCase))
        {
            using var unlink = Command(c, "UPDATE TelegramUsers SET ChatId='',LinkHash=NULL,LinkExpires=NULL WHERE BotId=@b", ("@b", bot.Id));
            unlink.ExecuteNonQuery();
        }
        return bot;
    }

    public TelegramUser? User(string company, string login) =>
        ReadUser("Empresa=@e AND Login=@u", ("@e", company), ("@u", login));
    public TelegramUser? UserByChat(string bot, string chat) =>
        ReadUser("BotId=@b AND ChatId=@c", ("@b", bot), ("@c", chat));

    /// <summary>
    /// The condition is one of the fixed strings above and values arrive only as parameters.
    /// Returns the first matching row or null.
    /// </summary>
    private TelegramUser? ReadUser(string condition, params (string, object)[] args)
    {
        using var c = Open();
        using var cmd = Command(c, "SELECT Empresa,Login,BotId,ChatId,Channel FROM TelegramUsers WHERE " + condition, args);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)) : null;
    }

    public void SaveUser(string company, string login, string channel)
    {
        // Null is treated as empty; an empty channel is valid and is stored like any other.
        channel = (channel ?? "").Trim();
        if (channel is not ("" or "WhatsApp" or "Telegram" or "Ambos")) throw new InvalidOperationException("Canal inválido.");
        var bot = EffectiveBot(company);
        // With no bot at all, an empty channel is silently ignored, while any real channel
        // requires a bot first.
        if (bot == null) { if (channel == "") return; throw new InvalidOperationException("Configure o bot Telegram primeiro."); }
        using var c = Open();
        // Upsert per company and login. If the user was on another bot, the old chat id and link
        // hash are dropped because they belong to that bot; on the same bot they are kept. BotId
        // can be compared before being replaced because SQLite evaluates every right-hand side
        // against the row's old values.
        using var cmd = Command(c, @"INSERT INTO TelegramUsers(Empresa,Login,BotId,Channel) VALUES(@e,@u,@b,@ch)
 ON CONFLICT(Empresa,Login) DO UPDATE SET Channel=excluded.Channel,
 ChatId=CASE WHEN BotId=excluded.BotId THEN ChatId ELSE '' END,
 LinkHash=CASE WHEN BotId=excluded.BotId THEN LinkHash ELSE NULL END, BotId=excluded.BotId",
            ("@e", company), ("@u", login), ("@b", bot.Id), ("@ch", channel));
        cmd.ExecuteNonQuery();
    }

    public string CreateLink(string company, string login)
    {
        var bot = EffectiveBot(company) ?? throw new InvalidOperationException("Configure o bot Telegram primeiro.");
        if (!bot.Enabled) throw new InvalidOperationException("Ative o bot Telegram primeiro.");
        // 24 random bytes give a 48-character uppercase hex code. Only its SHA-256 hash is stored,
        // valid for 30 minutes, and Bind checks the same length.
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        using var c = Open();
        using var cmd = Command(c, "UPDATE TelegramUsers SET LinkHash=@h,LinkExpires=@x WHERE Empresa=@e AND Login=@u AND BotId=@b",
            ("@h", Hash(code)), ("@x", DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds()),
            ("@e", company), ("@u", login), ("@b", bot.Id));
        // No row matches when the user was never saved or was saved under a different bot, so a
        // link always targets the bot the user is bound to.
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Salve o canal do usuário antes de gerar o vínculo.");
        // The code travels as the start parameter of the bot's t.me deep link.
        return $"https://t.me/{bot.Username}?start={code}";
    }

    public bool Bind(string bot, string code, string chat)
    {
        // Rejects malformed chat ids, and codes of any length other than 48, before touching the
        // database.
        if (!TelegramBotApi.ValidChat(chat) || code.Length != 48) return false;
        using var c = Open();
        // Matches only an unexpired hash on this bot and clears it, so the same code cannot bind
        // twice.
        using var cmd = Command(c, @"UPDATE TelegramUsers SET ChatId=@c,LinkHash=NULL,LinkExpires=NULL
 WHERE BotId=@b AND LinkHash=@h AND LinkExpires>=@now",
            ("@c", chat), ("@b", bot), ("@h", Hash(code)), ("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        // Error code 19 is SQLite's constraint failure. Here it comes from the partial unique
        // index refusing a chat already linked to another user of the same bot, and it is reported
        // as a failed bind.
        try { return cmd.ExecuteNonQuery() == 1; }
        catch (SqliteException e) when (e.SqliteErrorCode == 19) { return false; }
    }

    /// <summary>
    /// Returns true only the first time an update id is recorded for a bot; a repeat hits the
    /// primary key, is ignored and returns false. Records older than seven days are purged first,
    /// so an id last seen more than a week ago is accepted again.
    /// </summary>
    public bool BeginUpdate(string bot, long update)
    {
        using var c = Open();
        using var purge = Command(c, "DELETE FROM TelegramUpdates WHERE Created<@t",
            ("@t", DateTimeOffset.UtcNow.AddDays(-7).ToUnixTimeSeconds()));
        purge.ExecuteNonQuery();
        using var cmd = Command(c, "INSERT OR IGNORE INTO TelegramUpdates VALUES(@b,@id,@t)",
            ("@b", bot), ("@id", update), ("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Removes the record so that a later BeginUpdate for the same id returns true again.
    /// </summary>
    public void ForgetUpdate(string bot, long update)
    {
        using var c = Open();
        using var cmd = Command(c, "DELETE FROM TelegramUpdates WHERE BotId=@b AND UpdateId=@id", ("@b", bot), ("@id", update));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Joins bot id, chat id and the first 16 hex chars of the SHA-256 of company and login (joined
    /// by a newline); TryAddress parses this format back.
    /// </summary>
    public static string Address(TelegramUser user) =>
        $"tg:{user.BotId}:{user.ChatId}:{Hash(user.Empresa + "\n" + user.Login)[..16]}";

    /// <summary>
    /// Reads an address made by <see cref="Address"/> ("tg:&lt;bot&gt;:&lt;chat&gt;:&lt;16 hex&gt;") back into its bot
    /// and chat; anything else (a phone number, say) is not a Telegram address.
    /// </summary>
    public static bool TryAddress(string address, out string bot, out string chat)
    {
        bot = chat = "";
        var parts = (address ?? "").Split(':');
        // The tag must be uppercase hex because Hash uses Convert.ToHexString, which emits
        // uppercase.
        if (parts.Length != 4 || parts[0] != "tg" || parts[1] == "" || !TelegramBotApi.ValidChat(parts[2]) ||
            !System.Text.RegularExpressions.Regex.IsMatch(parts[3], "^[0-9A-F]{16}$")) return false;
        bot = parts[1];
        chat = parts[2];
        return true;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, used for link codes and address tags.
    /// </summary>
    private static string Hash(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    /// <summary>
    /// Hashing both sides first yields two 32-byte values, so FixedTimeEquals always compares equal
    /// lengths and its timing does not depend on where the strings first differ.
    /// </summary>
    public static bool SecretMatches(string received, string expected) =>
        CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(Encoding.UTF8.GetBytes(received)),
            SHA256.HashData(Encoding.UTF8.GetBytes(expected)));
}
