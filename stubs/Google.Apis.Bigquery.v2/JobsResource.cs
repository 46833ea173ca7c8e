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
