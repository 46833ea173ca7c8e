// Stand-in for Google.Apis.Bigquery.v2.Data.TableRow (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data
{
    /// <summary>One result row: its cells in schema order.</summary>
    public class TableRow
    {
        [JsonProperty("f")]
        public virtual IList<TableCell> F { get; set; }
    }
}
