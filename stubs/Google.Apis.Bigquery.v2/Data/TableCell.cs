// Stand-in for Google.Apis.Bigquery.v2.Data.TableCell (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data
{
    /// <summary>One cell; BigQuery sends scalar values as JSON strings, and null for NULL.</summary>
    public class TableCell
    {
        [JsonProperty("v")]
        public virtual object V { get; set; }
    }
}
