// TEMPORARY (DefaultWeb part, issues 4-7): the members DefaultWebController calls in classes that
// other parts bring into the build — MyBI_AIController (issue 14), NotificacoesMetasDashboardJob and
// BIWebIA.EmailDashboardJob (issue 13). Until those land, these calls answer "not available yet".
// DELETE THIS FILE when MyBI_AIController.cs, NotificacoesMetasDashboardJob*.cs or
// BIWebIA/EmailDashboardJob.cs come into the build (each part of it names its owner).
using System;
using System.Collections.Generic;
using System.Data;

namespace TelleNo.Architecture.Web.Controllers
{
    // issue 14: MyBI_AIController.cs
    public partial class MyBI_AIController : BaseController
    {
        public MyBI_AIController(System.Net.Http.IHttpClientFactory httpClientFactory) { }

        internal DataTable ExecutarQueryFonteAgente(string conexao, string query, string empresa, int timeoutSegundos = 0, string usuarioConexao = "")
            => throw new NotSupportedException("Consulta de fonte de agente indisponível: MyBI_AIController ainda não está no build.");

        internal string ValidarQueryFonteAgente(string query)
            => throw new NotSupportedException("Validação de fonte de agente indisponível: MyBI_AIController ainda não está no build.");
    }
}
