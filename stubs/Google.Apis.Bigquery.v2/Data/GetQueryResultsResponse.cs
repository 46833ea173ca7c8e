// Stand-in for Google.Apis.Bigquery.v2.Data.GetQueryResultsResponse (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
namespace Google.Apis.Bigquery.v2.Data
{
    /// <summary>The JSON answer of jobs.getQueryResults: one page of rows.</summary>
    public class GetQueryResultsResponse : QueryResponse
    {
    }
}
