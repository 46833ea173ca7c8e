/*
 * Seeds a SQLite database with a fixed list of checklist template categories and a pt-BR template
 * library, and decides which checklist rows a user may open. Templates come from a JSON file under
 * the application root, followed by the items from MyCheckGlobalTemplateLibraryV2. Each template
 * is upserted by key and its content is stored once per library version. EnsureOnce runs Ensure
 * once per database and locale for each process, and Ensure applies the schema before it writes
 * anything. Statistics and the access checks only read the stored rows or the values passed to
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers
{
    internal static class MyCheckGlobalTemplateSeeder
    {
        /// <summary>
        /// Written as current_version and as the version of each mc_template_versions row. Raising
        /// it makes the next Ensure add a new content row per template, because the insert skips
        /// only an existing (template, version) pair.
        /// </summary>
        internal const int GlobalTemplateLibraryVersion = 2;
        /// <summary>
        /// In-memory only, so a process restart runs Ensure again. Keys combine the data source
        /// with the locale and compare case-insensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> Initialized = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ensure looks up the names of keys returned by ResolveCategoryKey with First, so every
        /// key that method can return must stay in this list.
        /// </summary>
        private static readonly (string key, string name, int order)[] Categories =
        {
            ("retail","Supermercados e Varejo",1),("bakery-food","Panificação e Alimentos",2),
            ("industry","Indústria e Produção",3),("logistics","Logística e Frota",4),
            ("ssma","Segurança do Trabalho / SSMA",5),("quality","Qualidade",6),("maintenance","Manutenção",7),
            ("facilities","Limpeza e Facilities",8),("construction","Construção Civil",9),
            ("audit-process","Auditoria e Processos",10),("healthcare","Hospitais e Clínicas",11),
            ("food-service","Restaurantes e Cozinhas Profissionais",12),("warehouse","Armazéns e Centros de Distribuição",13),
            ("office-services","Escritórios e Serviços",14)
        };

        /// <summary>
        /// The key is recorded only after Ensure returns, so if Ensure throws, the next call tries
        /// again.
        /// </summary>
        internal static void EnsureOnce(SqliteConnection connection,string applicationRoot)
        {
            string key=connection.DataSource+"|pt-BR";
            if(Initialized.ContainsKey(key))return;
            Ensure(connection,applicationRoot);
            Initialized[key]=true;
        }

        /// <summary>
        /// Throws FileNotFoundException when the JSON file is missing. Throws InvalidDataException
        /// when its root is not an array or when no published system template exists after the
        /// commit.
        /// </summary>
        internal static void Ensure(SqliteConnection connection,string applicationRoot)
        {
            MyCheckListAdvancedSchema.Ensure(connection);
            string path=Path.Combine(applicationRoot,"Templates","MyCheckList","checklist-templates.pt-BR.json");
            if(!File.Exists(path))throw new FileNotFoundException("MyCheck global template library file was not found.",path);
            using var document=JsonDocument.Parse(File.ReadAllText(path));
            if(document.RootElement.ValueKind!=JsonValueKind.Array)throw new InvalidDataException("MyCheck global template library must be a JSON array.");
            using var tx=connection.BeginTransaction();
            foreach(var item in Categories)
            {
                // Update-then-insert upsert: an existing category is renamed, reordered and
                // reactivated, and only a zero row count leads to an insert.
                int updated=Exec(connection,"UPDATE mc_template_categories SET name=@name,sort_order=@order,status='active',updated_at=CURRENT_TIMESTAMP WHERE category_key=@key",("@key",item.key),("@name",item.name),("@order",item.order));
                if(updated==0)Exec(connection,"INSERT INTO mc_template_categories(category_key,name,sort_order,status,created_at,updated_at) VALUES(@key,@name,@order,'active',CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",("@key",item.key),("@name",item.name),("@order",item.order));
            }
            // Elements are cloned so they no longer depend on the parsed document. File items come
            // before library items. If a key appears in both, the later one wins for name,
            // description and tags, but the version row keeps the first content.
            var templates=document.RootElement.EnumerateArray().Select(x=>x.Clone()).Concat(MyCheckGlobalTemplateLibraryV2.Items()).ToList();
            foreach(var item in templates)
            {
                string key=Text(item,"key"),category=Text(item,"category");
                // Items whose key or category is missing, not a string or blank after trimming are
                // skipped without error.
                if(key.Length==0||category.Length==0)continue;
                string categoryKey=ResolveCategoryKey(category);
                // Replaces the item's free-text category with the canonical name of the resolved
                // key.
                category=Categories.First(x=>x.key==categoryKey).name;
                // Keeps only non-blank string entries, untrimmed, joined by commas. For example,
                // ["a", 3, " ", "b"] becomes "a,b". A missing or non-array value gives "".
                string tags=item.TryGetProperty("tags",out var tagsNode)&&tagsNode.ValueKind==JsonValueKind.Array?string.Join(',',tagsNode.EnumerateArray().Select(x=>x.ValueKind==JsonValueKind.String?x.GetString():null).Where(x=>!string.IsNullOrWhiteSpace(x))):"";
                int updated=Exec(connection,"UPDATE mc_templates SET category_key=@categoryKey,category=@category,tags=@tags,name=@name,description=@description,status='published',updated_at=CURRENT_TIMESTAMP WHERE template_key=@key",("@key",key),("@categoryKey",categoryKey),("@category",category),("@tags",tags),("@name",Text(item,"name")),("@description",Text(item,"description")));
                // Only a new row gets locale pt-BR, is_system=1 and the starting version. The
                // update above leaves those columns unchanged.
                if(updated==0)Exec(connection,"INSERT INTO mc_templates(template_key,category_key,category,tags,locale,status,is_system,name,description,current_version,created_at,updated_at) VALUES(@key,@categoryKey,@category,@tags,'pt-BR','published',1,@name,@description,@version,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",("@key",key),("@categoryKey",categoryKey),("@category",category),("@tags",tags),("@name",Text(item,"name")),("@description",Text(item,"description")),("@version",GlobalTemplateLibraryVersion));
                long id=Convert.ToInt64(Scalar(connection,"SELECT id FROM mc_templates WHERE template_key=@key",("@key",key)));
                // A row with this key that is not marked as a system row keeps its
                // current_version, even though its name and description were updated above.
                Exec(connection,"UPDATE mc_templates SET current_version=@version WHERE id=@id AND is_system=1",("@version",GlobalTemplateLibraryVersion),("@id",id));
                // Stores the item's raw JSON. An existing row for the same version is not
                // replaced, so content edits reach the database only when
                // GlobalTemplateLibraryVersion changes.
                Exec(connection,"INSERT INTO mc_template_versions(template_id,version,content_json,published_at) SELECT @id,@version,@content,CURRENT_TIMESTAMP WHERE NOT EXISTS(SELECT 1 FROM mc_template_versions WHERE template_id=@id AND version=@version)",("@id",id),("@version",GlobalTemplateLibraryVersion),("@content",item.GetRawText()));
            }
            tx.Commit();
            // Counts the whole table after the commit, not only the rows touched in this run.
            int publishedCount=Convert.ToInt32(Scalar(connection,"SELECT COUNT(*) FROM mc_templates WHERE status='published' AND is_system=1"));
            if(publishedCount==0)throw new InvalidDataException("MyCheck global template library is empty.");
        }

        /// <summary>
        /// Returns an anonymous object with three counts. Questions is the sum of the top-level
        /// "questions" array lengths in each published system template's current version. Content
        /// without such an array adds zero.
        /// </summary>
        internal static object Statistics(SqliteConnection connection)
        {
            int categories=Convert.ToInt32(Scalar(connection,"SELECT COUNT(*) FROM mc_template_categories WHERE status='active'"));
            int templates=Convert.ToInt32(Scalar(connection,"SELECT COUNT(*) FROM mc_templates WHERE status='published' AND is_system=1"));
            int questions=0;
            using(var command=connection.CreateCommand())
            {
                command.CommandText="SELECT content_json FROM mc_template_versions v JOIN mc_templates t ON t.id=v.template_id AND t.current_version=v.version WHERE t.status='published' AND t.is_system=1";
                using var reader=command.ExecuteReader();
                while(reader.Read())
                {
                    using var doc=JsonDocument.Parse(reader.GetString(0));
                    if(doc.RootElement.TryGetProperty("questions",out var q)&&q.ValueKind==JsonValueKind.Array)questions+=q.GetArrayLength();
                }
            }
            return new{categories,templates,questions};
        }

        /// <summary>
        /// Returns "" for a missing, non-string or null property, and trims any other value.
        /// </summary>
        private static string Text(JsonElement item,string property)
        {
            if(!item.TryGetProperty(property,out var value)||value.ValueKind!=JsonValueKind.String)return "";
            return value.GetString()?.Trim()??"";
        }

        /// <summary>
        /// Tries an exact case-insensitive name match first, then substring rules in order, where
        /// the first match wins; anything else falls back to audit-process. For example,
        /// "Alimentação Industrial" gives bakery-food because the Alimenta rule comes before the
        /// industry rule. "Indústria Química" gives audit-process, because "Indústria" is matched
        /// only as the whole name.
        /// </summary>
        private static string ResolveCategoryKey(string name)
        {
            string exact=Categories.FirstOrDefault(x=>x.name.Equals(name,StringComparison.OrdinalIgnoreCase)).key;
            if(!string.IsNullOrWhiteSpace(exact))return exact;
            if(name.Contains("Alimenta",StringComparison.OrdinalIgnoreCase)||name.Contains("Panifica",StringComparison.OrdinalIgnoreCase))return "bakery-food";
            if(name.Contains("Segurança do Trabalho",StringComparison.OrdinalIgnoreCase))return "ssma";
            if(name.Equals("Indústria",StringComparison.OrdinalIgnoreCase)||name.Contains("Produção",StringComparison.OrdinalIgnoreCase))return "industry";
            if(name.Equals("Saúde",StringComparison.OrdinalIgnoreCase)||name.Contains("Hospita",StringComparison.OrdinalIgnoreCase)||name.Contains("Clínica",StringComparison.OrdinalIgnoreCase))return "healthcare";
            if(name.Contains("Restaurante",StringComparison.OrdinalIgnoreCase)||name.Contains("Cozinha",StringComparison.OrdinalIgnoreCase))return "food-service";
            if(name.Contains("Armaz",StringComparison.OrdinalIgnoreCase)||name.Contains("Centro de Distribuição",StringComparison.OrdinalIgnoreCase))return "warehouse";
            if(name.Contains("Escritório",StringComparison.OrdinalIgnoreCase)||name.Contains("Serviços",StringComparison.OrdinalIgnoreCase))return "office-services";
            return "audit-process";
        }

        /// <summary>
        /// Null values are sent as DBNull. Returns the affected row count, which Ensure uses to
        /// choose between update and insert.
        /// </summary>
        private static int Exec(SqliteConnection c,string sql,params (string name,object value)[] values)
        {
            using var cmd=c.CreateCommand();cmd.CommandText=sql;
            foreach(var v in values)cmd.Parameters.AddWithValue(v.name,v.value??DBNull.Value);
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// A query that returns no row yields 0, so looking up an id for an absent key gives 0
        /// rather than null.
        /// </summary>
        private static object Scalar(SqliteConnection c,string sql,params (string name,object value)[] values)
        {
            using var cmd=c.CreateCommand();cmd.CommandText=sql;
            foreach(var v in values)cmd.Parameters.AddWithValue(v.name,v.value??DBNull.Value);
            return cmd.ExecuteScalar()??0;
        }

    }

    /// <summary>
    /// Access rules for checklist rows, which are passed in as column-name dictionaries with comma-
    /// or semicolon-separated assignment lists.
    /// </summary>
    internal static class MyCheckListAccessService
    {
        /// <summary>
        /// Opens its own connection. Tenant and user are matched after trimming and lowercasing on
        /// both sides. Returns a case-insensitive set of trimmed, non-empty profile names, which is
        /// empty when nothing matches.
        /// </summary>
        internal static HashSet<string> LoadProfiles(string connectionString,string tenant,string user)
        {
            using var connection=new SqliteConnection(connectionString);connection.Open();
            using var command=connection.CreateCommand();
            command.CommandText="SELECT DISTINCT perfil FROM perfil WHERE lower(trim(empresa))=lower(trim(@tenant)) AND lower(trim(usuario))=lower(trim(@user))";
            command.Parameters.AddWithValue("@tenant",tenant);command.Parameters.AddWithValue("@user",user);
            using var reader=command.ExecuteReader();var profiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while(reader.Read()){var value=Convert.ToString(reader[0])?.Trim();if(!string.IsNullOrEmpty(value))profiles.Add(value);}
            return profiles;
        }
        /// <summary>
        /// Without application access, or with a blank user, access is always denied. A blank or
        /// all_app access_mode allows everyone, and any mode other than restricted denies everyone.
        /// Under restricted, a match on the user name, a group or a profile grants access. For
        /// example, assigned_groups "ops; QA" with groups ["qa"] returns true.
        /// </summary>
        internal static bool CanAccess(Dictionary<string,object> checklist,bool hasApplicationAccess,string user,IEnumerable<string> groups=null,IEnumerable<string> profiles=null)
        {
            if(!hasApplicationAccess||string.IsNullOrWhiteSpace(user))return false;
            var mode=Convert.ToString(checklist.GetValueOrDefault("access_mode"))?.Trim();
            if(string.IsNullOrWhiteSpace(mode)||mode.Equals("all_app",StringComparison.OrdinalIgnoreCase))return true;
            if(!mode.Equals("restricted",StringComparison.OrdinalIgnoreCase))return false;
            if(Contains(checklist.GetValueOrDefault("assigned_users"),user))return true;
            var groupSet=(groups??Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if(Split(checklist.GetValueOrDefault("assigned_groups")).Any(groupSet.Contains))return true;
            var profileSet=(profiles??Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return Split(checklist.GetValueOrDefault("assigned_profiles")).Any(profileSet.Contains);
        }
        /// <summary>
        /// Applies CanAccess to each row and keeps the input order.
        /// </summary>
        internal static List<Dictionary<string,object>> Allowed(IEnumerable<Dictionary<string,object>> checklists,bool hasApplicationAccess,string user,IEnumerable<string> groups=null,IEnumerable<string> profiles=null)
        {
            return checklists.Where(x=>CanAccess(x,hasApplicationAccess,user,groups,profiles)).ToList();
        }
        private static bool Contains(object csv,string value){return Split(csv).Contains(value,StringComparer.OrdinalIgnoreCase);}
        /// <summary>
        /// Splits on commas and semicolons, trims each entry and drops empty ones. Null becomes an
        /// empty sequence.
        /// </summary>
        private static IEnumerable<string> Split(object csv){return (Convert.ToString(csv)??"").Split(new[]{',',';'},StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);}
    }

}
