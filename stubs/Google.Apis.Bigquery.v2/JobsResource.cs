// Stand-in for Google.Apis.Bigquery.v2.JobsResource (Google.Apis.Bigquery.v2, not served here): jobs.query, posted through the service's HTTP client (credential included).
using System.Text;
using Google.Apis.Services;

namespace Google.Apis.Bigquery.v2;

public class JobsResource
{
    private readonly IClientService service;

    public JobsResource(IClientService service) { this.service = service; }

    public virtual QueryRequest Query(Data.QueryRequest body, string projectId) => new QueryRequest(service, body, projectId);

    public class QueryRequest
    {
        private readonly IClientService service;

        public QueryRequest(IClientService service, Data.QueryRequest body, string projectId)
        {
            this.service = service;
            Body = body;
            ProjectId = projectId;
        }

        public Data.QueryRequest Body { get; set; }
        public string ProjectId { get; }

        public Data.QueryResponse Execute() => ExecuteAsync().GetAwaiter().GetResult();

        public async Task<Data.QueryResponse> ExecuteAsync(CancellationToken cancellationToken = default)
        {
            string url = service.BaseUri + "projects/" + Uri.EscapeDataString(ProjectId ?? "") + "/queries";
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(service.Serializer.Serialize(Body), Encoding.UTF8, "application/json")
            };
            using var response = await service.HttpClient.SendAsync(request, cancellationToken);
            string text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new GoogleApiException(service.Name, "BigQuery " + (int)response.StatusCode + ": " + text) { HttpStatusCode = response.StatusCode };
            return service.Serializer.Deserialize<Data.QueryResponse>(text);
        }
    }
}
