// Stand-in for Google.Apis.Bigquery.v2.Data.QueryResponse (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data
{
    /// <summary>The JSON answer of jobs.query.</summary>
    public class QueryResponse
    {
        /// <summary>The result rows; null when there are none or the job has not ended yet.</summary>
        [JsonProperty("rows")]
        public virtual IList<TableRow> Rows { get; set; }

        /// <summary>The result's columns; null while the job has not ended.</summary>
        [JsonProperty("schema")]
        public virtual TableSchema Schema { get; set; }

        /// <summary>Whether the query ended within the wait time.</summary>
        [JsonProperty("jobComplete")]
        public virtual bool? JobComplete { get; set; }

        /// <summary>Token of the next page of rows; null on the last page.</summary>
        [JsonProperty("pageToken")]
        public virtual string PageToken { get; set; }

        /// <summary>The job that runs the query, to read further pages with jobs.getQueryResults.</summary>
        [JsonProperty("jobReference")]
        public virtual JobReference JobReference { get; set; }
    }
}
