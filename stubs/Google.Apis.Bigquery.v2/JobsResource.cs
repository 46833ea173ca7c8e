// Stand-in for Google.Apis.Bigquery.v2.JobsResource (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Bigquery.v2
{
    /// <summary>The "jobs" collection of the BigQuery API.</summary>
    public class JobsResource
    {
        private readonly IClientService service;

        public JobsResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>
        /// jobs.query: runs a SQL query in the project and answers with its results, when it ends
        /// within the server's wait time (otherwise the response has no rows).
        /// </summary>
        public virtual QueryRequest Query(Data.QueryRequest body, string projectId)
        {
            return new QueryRequest(service, body, projectId);
        }

        /// <summary>jobs.getQueryResults: a page of the results of a query job, once it has ended.</summary>
        public virtual GetQueryResultsRequest GetQueryResults(string projectId, string jobId)
        {
            return new GetQueryResultsRequest(service, projectId, jobId);
        }

        /// <summary>GET projects/{projectId}/queries/{jobId}, with the location and page token as query parameters.</summary>
        public class GetQueryResultsRequest : ClientServiceRequest<Data.GetQueryResultsResponse>
        {
            public GetQueryResultsRequest(IClientService service, string projectId, string jobId)
                : base(service)
            {
                ProjectId = projectId;
                JobId = jobId;
                InitParameters();
            }

            [RequestParameter("projectId", RequestParameterType.Path)]
            public virtual string ProjectId { get; private set; }

            [RequestParameter("jobId", RequestParameterType.Path)]
            public virtual string JobId { get; private set; }

            [RequestParameter("location", RequestParameterType.Query)]
            public virtual string Location { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "getQueryResults";

            public override string HttpMethod => "GET";

            public override string RestPath => "projects/{+projectId}/queries/{+jobId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                foreach (var (name, type) in new[] { ("projectId", "path"), ("jobId", "path"), ("location", "query"), ("pageToken", "query") })
                {
                    RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
                }
            }
        }

        /// <summary>POST projects/{projectId}/queries with the query as the JSON body.</summary>
        public class QueryRequest : ClientServiceRequest<Data.QueryResponse>
        {
            private readonly Data.QueryRequest body;

            public QueryRequest(IClientService service, Data.QueryRequest body, string projectId)
                : base(service)
            {
                this.body = body ?? throw new ArgumentNullException(nameof(body));
                ProjectId = projectId;
                InitParameters();
            }

            /// <summary>The project the query runs and is billed in; fills {projectId} in the path.</summary>
            [RequestParameter("projectId", RequestParameterType.Path)]
            public virtual string ProjectId { get; private set; }

            public override string MethodName => "query";

            public override string HttpMethod => "POST";

            public override string RestPath => "projects/{+projectId}/queries";

            protected override object GetBody() => body;

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("projectId", new Parameter
                {
                    Name = "projectId",
                    IsRequired = true,
                    ParameterType = "path",
                    DefaultValue = null,
                    Pattern = "^[^/]+$",
                });
            }
        }
    }
}
