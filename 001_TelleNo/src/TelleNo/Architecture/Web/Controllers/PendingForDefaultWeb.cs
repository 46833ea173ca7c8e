// TEMPORARY (DefaultWeb part, issues 4-7): the members DefaultWebController calls in classes that
// another part brings into the build — NotificacoesMetasDashboardJob and BIWebIA.EmailDashboardJob
// (issue 13). Until those land, these calls answer "not available yet".
// DELETE THIS FILE when NotificacoesMetasDashboardJob*.cs and BIWebIA/EmailDashboardJob.cs come
// into the build.
using System;
using System.Collections.Generic;

namespace TelleNo.Architecture.Web.Controllers
{
    // issue 13: NotificacoesMetasDashboardJob*.cs
    public partial class NotificacoesMetasDashboardJob : BaseController
    {
        public List<MetaNotificacaoResultado> ExecuteSendGoalNotification(string dashboardCurrentId, string empresa, string modulo, string componentId, string login)
            => throw new NotSupportedException("Notificação de metas indisponível: NotificacoesMetasDashboardJob ainda não está no build.");

        public List<MetaNotificacaoResultado> ExecutarAgenteQueryAgendado(string empresa, string login, long agenteId)
            => throw new NotSupportedException("Agente agendado indisponível: NotificacoesMetasDashboardJob ainda não está no build.");
    }
}

namespace BIWebIA
{
    // issue 13: BIWebIA/EmailDashboardJob.cs
    public partial class EmailDashboardJob : TelleNo.Architecture.Web.Controllers.BaseController { }
}
