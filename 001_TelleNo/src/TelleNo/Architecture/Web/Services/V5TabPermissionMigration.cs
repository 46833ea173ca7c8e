/*
 * Migrates per-user desktop tab permissions from a V5 source tree into the INI settings of V8 web
 * dashboards. Run reads keys named company_project_user from the root config.ini, whose values
 * list tab positions. For each project under company/cockpit/wincockpit it then gathers three
 * things: the project's own INI section, the title and data source names of every destination
 * dashboard XML, and any per-tab XMLs under ini/TabpageN. Resolve maps each position to exactly
 * one dashboard ID, and Save rewrites that project's section in the company's
 * config_dashboard.ini. A failure for one user and project is logged and counted, and the loop
 * carries on.
 */
using System.Globalization;
using System.Xml.Linq;

namespace TelleNo.Architecture.Web.Services;

public static class V5TabPermissionMigration
{
    /// <summary>
    /// Decodes as strict UTF-8 with BOM detection, so invalid bytes throw; on that error the whole
    /// file is reread as code page 1252. Line endings are normalized so CRLF, CR and LF split
    /// alike, and a trailing newline leaves a final empty element.
    /// </summary>
    private static string[] ReadIniLines(string file)
    {
        string text;
        try { using var sr = new StreamReader(file, new System.Text.UTF8Encoding(false, true), true); text = sr.ReadToEnd(); }
        catch (System.Text.DecoderFallbackException) { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); text = File.ReadAllText(file, System.Text.Encoding.GetEncoding(1252)); }
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }

    /// <summary>
    /// Keys are case-insensitive, and keys before any header fall in section "". With section null
    /// every section is merged into one dictionary.
    /// </summary>
    public static Dictionary<string, string> ReadValues(string file, string? section = null)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var current = "";
        foreach (var raw in ReadIniLines(file))
        {
            var line = raw.Trim();
            // Only the brackets are stripped, so a header "[ Foo ]" yields " Foo ", which never
            // equals "Foo".
            if (line.StartsWith("[") && line.EndsWith("]")) { current = line[1..^1]; continue; }
            if (line.StartsWith(";") || line.StartsWith("#")) continue;
            // Lines with no '=' or a leading '=' are ignored.
            var i = line.IndexOf('='); if (i < 1) continue;
            if (section != null && !current.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
            var key = line[..i].Trim(); var value = line[(i + 1)..].Trim();
            // A repeated key with the same value is accepted; a different value aborts the whole
            // read.
            if (values.TryGetValue(key, out var old) && old != value) throw new InvalidDataException("Chave duplicada com valores diferentes: " + key);
            values[key] = value;
        }
        return values;
    }

    /// <summary>
    /// Returns the set of destination dashboard IDs for a comma-separated list of 1-based positions
    /// bounded by the tabpages count. A tab title must match a dashboard title after trimming,
    /// ignoring case; a tie is broken only by comparing data source name sets.
    /// </summary>
    public static HashSet<string> Resolve(string positions, IReadOnlyDictionary<string, string> tabs, IReadOnlyDictionary<string, string> dashboards, IReadOnlyDictionary<int, string>? sourceTitles = null, IReadOnlyDictionary<int, string[]>? sourceDataSources = null, IReadOnlyDictionary<string, string[]>? destinationDataSources = null)
    {
        if (!tabs.TryGetValue("tabpages", out var total) || !int.TryParse(total, out var count) || count <= 0) throw new InvalidDataException("Quantidade de abas Desktop inválida.");
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in positions.Split(','))
        {
            // NumberStyles.None rejects signs and inner spaces, so "+2" or the empty part from
            // "1,,2" throws.
            if (!int.TryParse(part.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var position) || position < 1 || position > count) throw new InvalidDataException("Posição de aba inválida: " + part);
            string title;
            // When per-tab XML titles are supplied, a missing position throws instead of falling
            // back to the INI tabpagesN value; an empty map therefore rejects every position.
            if (sourceTitles != null) { if (!sourceTitles.TryGetValue(position, out title!) || string.IsNullOrWhiteSpace(title)) throw new InvalidDataException("XML/título de origem ausente em ini/Tabpage" + position); }
            else if (!tabs.TryGetValue("tabpages" + position, out title!) || string.IsNullOrWhiteSpace(title)) throw new InvalidDataException("Título V5 ausente na posição " + position);
            // Titles taken from the INI must occur exactly once among tabpages1..count.
            if (sourceTitles == null && Enumerable.Range(1, count).Count(i => tabs.TryGetValue("tabpages" + i, out var t) && t.Trim().Equals(title.Trim(), StringComparison.OrdinalIgnoreCase)) != 1)
                throw new InvalidDataException("Título repetido na V5: " + title);
            var matches = dashboards.Where(d => d.Value.Trim().Equals(title.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 0) throw new InvalidDataException("Nenhum XML V8 com o título da aba V5 " + position + ": " + title);
            // The tie-break needs both data source maps and a non-empty expected list. SetEquals
            // ignores order and duplicates, so {A,B} matches {B,A}.
            if (matches.Length > 1 && sourceDataSources != null && destinationDataSources != null && sourceDataSources.TryGetValue(position, out var expectedDataSources) && expectedDataSources.Length > 0)
            {
                var expected = new HashSet<string>(expectedDataSources, StringComparer.OrdinalIgnoreCase);
                matches = matches.Where(m => destinationDataSources.TryGetValue(m.Key, out var actual) && expected.SetEquals(actual)).ToArray();
                if (matches.Length == 0) throw new InvalidDataException("Título repetido sem correspondência das fontes de dados na aba V5 " + position + ": " + title);
            }
            if (matches.Length > 1) throw new InvalidDataException("Título repetido nos XMLs V8: " + title + " | IDs: " + string.Join(",", matches.Select(m=>m.Key)));
            // Two positions that resolve to the same ID collapse into one entry.
            result.Add(matches[0].Key);
        }
        if (result.Count == 0) throw new InvalidDataException("Nenhuma aba resolvida.");
        return result;
    }

    /// <summary>
    /// Takes the Text attribute of the root's first child whose local name is Title, in any
    /// namespace, and returns "" if it is absent. Because tab titles must be non-blank, a dashboard
    /// titled "" never matches.
    /// </summary>
    private static string ReadDashboardTitle(string xml)
    {
        var root = XDocument.Load(xml).Root;
        return root?.Elements().FirstOrDefault(e=>e.Name.LocalName=="Title")?.Attribute("Text")?.Value ?? "";
    }

    /// <summary>
    /// Returns an empty array when there is no DataSources element or when any name is blank, which
    /// turns off the tie-break in Resolve.
    /// </summary>
    private static string[] ReadDataSourceNames(string xml)
    {
        var dataSources = XDocument.Load(xml).Root?.Elements().FirstOrDefault(e=>e.Name.LocalName=="DataSources")?.Elements().ToArray();
        if (dataSources == null || dataSources.Length == 0) return Array.Empty<string>();
        var names = dataSources.Select(e => (e.Attribute("Name")?.Value ?? "").Trim()).ToArray();
        return names.Any(string.IsNullOrWhiteSpace) ? Array.Empty<string>() : names;
    }

    /// <summary>
    /// Returns null when the project has no ini folder, making Resolve use INI titles instead.
    /// Fills dataSources as a side effect, keyed by the same tab index.
    /// </summary>
    private static Dictionary<int,string>? ReadSourceTitles(string projectPath, string project, Dictionary<int, string[]> dataSources)
    {
        var ini = Directory.GetDirectories(projectPath).SingleOrDefault(p=>Path.GetFileName(p).Equals("ini",StringComparison.OrdinalIgnoreCase));
        if (ini == null) return null;
        var result = new Dictionary<int,string>();
        foreach (var tabpage in Directory.GetDirectories(ini))
        {
            var directory = Path.GetFileName(tabpage);
            // "Tabpage03" gives index 3; a bare "Tabpage" has an empty suffix and is skipped.
            // Tabpage3 and Tabpage03 together make Add throw.
            if (!directory.StartsWith("Tabpage",StringComparison.OrdinalIgnoreCase) || !int.TryParse(directory[7..], NumberStyles.None, CultureInfo.InvariantCulture, out var index)) continue;
            var xml = Directory.GetFiles(tabpage).SingleOrDefault(p=>Path.GetFileName(p).Equals(project+".xml",StringComparison.OrdinalIgnoreCase));
            if (xml != null)
            {
                result.Add(index, ReadDashboardTitle(xml));
                dataSources.Add(index, ReadDataSourceNames(xml));
            }
        }
        return result;
    }

    public static int Run(string sourceRoot, string destinationRoot, IEnumerable<(string company,string user)> users, Action<string,string,string> log)
    {
        var originalLog = log;
        var rootLogsPath = Path.Combine(destinationRoot, "log");
        Directory.CreateDirectory(rootLogsPath);
        var permissionsLog = Path.Combine(rootLogsPath, "log_convert_permissoes_abas.txt");
        // Each message also goes, with a local timestamp, into a separate permissions log. Stage
        // and subject are joined with no separator because the stage texts end in ": ". A failure
        // to write that file is reported only through the caller's logger.
        log = (stage, subject, detail) =>
        {
            originalLog(stage, subject, detail);
            try { File.AppendAllText(permissionsLog, DateTime.Now.ToString("s") + " | " + stage + subject + " | " + detail + Environment.NewLine); }
            catch (IOException ex) { originalLog("Falha no log separado de permissões: ", permissionsLog, ex.Message); }
            catch (UnauthorizedAccessException ex) { originalLog("Falha no log separado de permissões: ", permissionsLog, ex.Message); }
        };
        var v5 = ReadValues(Path.Combine(sourceRoot, "config.ini"));
        // Deduplica para keys únicas (Company|Project|User) — evita append duplicado se SelectedUsers tiver users repetidos.
        var uniqueUsers = users.Distinct().ToArray();
        // Counts the user/project pairs that failed; this is the return value.
        var incompatible = 0;
        foreach (var companyPath in Directory.GetDirectories(sourceRoot))
        {
            var company = Path.GetFileName(companyPath);
            var wincockpit = Path.Combine(companyPath,"cockpit","wincockpit");
            if (!Directory.Exists(wincockpit)) continue;
            foreach (var projectPath in Directory.GetDirectories(wincockpit))
            {
                var project = Path.GetFileName(projectPath);
                foreach (var user in uniqueUsers.Where(u=>u.company.Equals(company,StringComparison.OrdinalIgnoreCase)))
                {
                    var wantedKey = $"{company}_{project}_{user.user}"; // chave específica deste user
                    // Users with no key or a blank value are skipped silently and not counted.
                    if (!v5.TryGetValue(wantedKey, out var positions) || string.IsNullOrWhiteSpace(positions)) continue;
                    try
                    {
                        // Only the section named after the project is read, and Resolve requires
                        // tabpages in it.
                        var section = V5TabPermissionMigration.ReadValues(Path.Combine(projectPath,"config_" + project + ".ini"), project);
                        var v8Path = Path.Combine(new[] { destinationRoot, company, "intranet", project, "DashboardWeb" });
                        var v8 = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                        var expectedDataSources = new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
                        // A missing DashboardWeb folder throws here and is counted by the catch
                        // below.
                        foreach (var xml in Directory.GetFiles(v8Path,"*.xml"))
                        {
                            var id = Path.GetFileNameWithoutExtension(xml);
                            if (id.StartsWith("__snapshot__",StringComparison.OrdinalIgnoreCase)) continue;
                            var xmlTitle = V5TabPermissionMigration.ReadDashboardTitle(xml);
                            v8.Add(id, xmlTitle);
                            expectedDataSources.Add(id, V5TabPermissionMigration.ReadDataSourceNames(xml));
                        }
                        var sourceDataSources = new Dictionary<int,string[]>();
                        var sourceTitles = V5TabPermissionMigration.ReadSourceTitles(projectPath, project, sourceDataSources);
                        var allowed = V5TabPermissionMigration.Resolve(positions, section, v8, sourceTitles, sourceDataSources, expectedDataSources);
                        // Every dashboard gets an entry and only resolved IDs are True. With
                        // dashboards A, B and C, user u and allowed {B}, this gives A_u_permissao
                        // = False, B_u_permissao = True and C_u_permissao = False.
                        var entries = v8.Keys.ToDictionary(id => id + "_" + user.user + "_permissao", id => allowed.Contains(id) ? "True" : "False", StringComparer.OrdinalIgnoreCase);
                        // Saved once per user, so several users' keys accumulate in the same
                        // section across calls.
                        V5TabPermissionMigration.Save(Path.Combine(destinationRoot,company,"config_dashboard.ini"), project, entries);
                    }
                    catch (Exception ex)
                    {
                        incompatible++;
                        log("Permissões Desktop pendentes (não aplicadas): ", wantedKey, ex.Message);
                    }
                }
            }
        }
        return incompatible;
    }

    /// <summary>
    /// Replaces or adds only the given keys in one section and keeps every other line.
    /// </summary>
    private static void Save(string file, string section, Dictionary<string,string> entries)
    {
        var lines = File.Exists(file) ? ReadIniLines(file).ToList() : new List<string>();
        // Drops the empty element left by a trailing newline so blank lines do not pile up across
        // saves.
        if (lines.Count > 0 && lines[^1]=="") lines.RemoveAt(lines.Count-1);
        var output = new List<string>(); var inTarget=false; var found=false;
        foreach (var raw in lines)
        {
            var trimmed=raw.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                var wasTarget = trimmed[1..^1].Equals(section,StringComparison.OrdinalIgnoreCase);
                inTarget = wasTarget;
                if (inTarget)
                {
                    // A second header for the same section throws before anything is written.
                    if (found) throw new InvalidDataException("Seção duplicada no destino: " + section);
                    found=true;
                    output.Add(raw);
                    // New entries go directly under the header, and old lines for those keys in
                    // the section are dropped below.
                    output.AddRange(entries.Select(e => e.Key + " = " + e.Value));
                    continue;
                }
            }
            var eq = trimmed.IndexOf('=');
            // Lines outside the target section, lines without a key, and keys not being written
            // pass through unchanged.
            if (!inTarget || eq <= 0 || !entries.ContainsKey(trimmed[..eq].Trim())) output.Add(raw);
        }
        // With no existing section, one is appended at the end of the file.
        if (!found) { output.Add("[" + section + "]"); output.AddRange(entries.Select(e => e.Key + " = " + e.Value)); }
        // Every save of an existing file leaves a separate backup copy under a random name.
        if (File.Exists(file)) File.Copy(file, file + ".v5-permissions-" + Guid.NewGuid().ToString("N") + ".bak");
        // Writes to a temporary file first, so the target is replaced by a single move rather than
        // rewritten in place.
        var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllLines(tmp, output);
        File.Move(tmp, file, overwrite: true);
    }
}
