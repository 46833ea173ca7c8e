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

    // issue 13: NotificacoesMetasDashboardJob*.cs
    public partial class NotificacoesMetasDashboardJob : BaseController
    {
        public List<MetaNotificacaoResultado> ExecuteSendGoalNotification(string dashboardCurrentId, string empresa, string modulo, string componentId, string login)
            => throw new NotSupportedException("Notificação de metas indisponível: NotificacoesMetasDashboardJob ainda não está no build.");

        public List<MetaNotificacaoResultado> ExecutarAgenteQueryAgendado(string empresa, string login, long agenteId)
            => throw new NotSupportedException("Agente agendado indisponível: NotificacoesMetasDashboardJob ainda não está no build.");

        // used by EnvioWhatsAgentes (issue 12)
        public List<MetaNotificacaoResultado> ExecutarAgenteQueryAgora(string dashboardId, string empresa, string modulo, string login, long agenteId, string canal)
            => throw new NotSupportedException("Execução de agente indisponível: NotificacoesMetasDashboardJob ainda não está no build.");
    }
}

namespace BIWebIA
{
    // issue 13: BIWebIA/EmailDashboardJob.cs
    public partial class EmailDashboardJob : TelleNo.Architecture.Web.Controllers.BaseController { }
}
