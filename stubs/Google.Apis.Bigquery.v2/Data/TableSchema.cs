// Stand-in for Google.Apis.Bigquery.v2.Data.TableSchema (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data
{
    /// <summary>The columns of a result.</summary>
    public class TableSchema
    {
        [JsonProperty("fields")]
        public virtual IList<TableFieldSchema> Fields { get; set; }
    }
}
