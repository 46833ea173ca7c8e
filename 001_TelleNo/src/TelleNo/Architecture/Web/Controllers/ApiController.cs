using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>DTO de entrada de um checklist (criar/editar com corpo JSON).</summary>
    public sealed class ChecklistInput
    {
        /// <summary>Id do checklist (0 ao criar).</summary>
        public long Id { get; set; }
        /// <summary>Nome.</summary>
        public string Name { get; set; }
        /// <summary>Descrição.</summary>
        public string Description { get; set; }
        /// <summary>IA habilitada?</summary>
        public bool AiEnabled { get; set; }
        /// <summary>Relatório habilitado?</summary>
        public bool ReportEnabled { get; set; }
        /// <summary>Prompt do relatório.</summary>
        public string ReportPrompt { get; set; }
        /// <summary>Modo de execução (manual/agendado).</summary>
        public string ExecutionMode { get; set; }
        /// <summary>Tipo de agendamento (custom/open/daily/weekly/monthly).</summary>
        public string ScheduleType { get; set; }
        /// <summary>Máximo de liberações por dia (0 = ilimitado).</summary>
        public int MaxPerDay { get; set; }
        /// <summary>Máximo de execuções por usuário por dia.</summary>
        public int MaxPerUserDay { get; set; }
        /// <summary>Intervalo mínimo em minutos entre execuções do mesmo usuário.</summary>
        public int MinIntervalMinutes { get; set; }
        /// <summary>Dias da semana permitidos (csv numérico 0=dom..6=sab).</summary>
        public string AllowedWeekdays { get; set; }
        /// <summary>Janela de início HH:mm.</summary>
        public string WindowStart { get; set; }
        /// <summary>Janela de fim HH:mm.</summary>
        public string WindowEnd { get; set; }
        /// <summary>Data inicial yyyy-MM-dd.</summary>
        public string StartDate { get; set; }
        /// <summary>Data final yyyy-MM-dd.</summary>
        public string EndDate { get; set; }
        /// <summary>Fuso (IANA ou Windows).</summary>
        public string Timezone { get; set; }
        /// <summary>Intervalo de recorrência (1..n, passo do intervalo).</summary>
        public int RecurrenceInterval { get; set; } = 1;
        /// <summary>Modo de atribuicao (all/users/groups/profiles).</summary>
        public string AssignmentMode { get; set; }
        /// <summary>Modo de acesso manual (public/authenticated/local/domain/usersFromGroups/specific/notAssigned).</summary>
        public string AccessMode { get; set; }
        /// <summary>Usuarios atribuidos (logins separados por virgula).</summary>
        public string AssignedUsers { get; set; }
        /// <summary>Grupos atribuidos.</summary>
        public string AssignedGroups { get; set; }
        /// <summary>Perfis atribuidos (Role.Code separados por virgula).</summary>
        public string AssignedProfiles { get; set; }
        /// <summary>Lembretes agendados (JSON).</summary>
        public string Reminders { get; set; }
        /// <summary>Permite multiplas execucoes do checklist ao mesmo tempo pelo mesmo usuario?</summary>
        public bool AllowParallelExecutions { get; set; }
        /// <summary>Tempo máximo em minutos para a execução antes de ficar atrasada (0 = sem limite).</summary>
        public int OverdueMinutes { get; set; }
        /// <summary>Obriga que a execução seja iniciada dentro de um raio mínimo do local informado.</summary>
        public bool RequireStartLocation { get; set; }
        /// <summary>Latitude armazenada do local de referência.</summary>
        public double? LocationLatitude { get; set; }
        /// <summary>Longitude armazenada do local de referência.</summary>
        public double? LocationLongitude { get; set; }
        /// <summary>Raio mínimo permitido, em metros, entre o ponto do usuário e o local cadastrado.</summary>
        public double LocationRadiusMeters { get; set; } = 500;
        /// <summary>Perguntas do checklist.</summary>
        public List<QuestionInput> Questions { get; set; }
    }

    /// <summary>DTO de entrada de uma pergunta.</summary>
    public sealed class QuestionInput
    {
        /// <summary>Chave estável da pergunta na edição.</summary>
        public string FieldKey { get; set; }
        /// <summary>Rótulo da pergunta.</summary>
        public string Label { get; set; }
        /// <summary>Tipo (text/longtext/yesno/number/single/multi/photo/media/file/datetime/rating).</summary>
        public string Type { get; set; }
        /// <summary>Obrigatória?</summary>
        public bool Required { get; set; }
        /// <summary>Delegar a validação com IA?</summary>
        public bool AiEnabled { get; set; }
        /// <summary>Valor esperado base.</summary>
        public string ExpectedValue { get; set; }
        /// <summary>Valor fim do intervalo.</summary>
        public string ExpectedValueTo { get; set; }
        /// <summary>JSON do disparador / condicão de fluxo.</summary>
        public string RuleConfigJson { get; set; }
        /// <summary>Operador do disparador / condicão de bloqueio.</summary>
        public string RuleOperator { get; set; }
        /// <summary>Opções (para single/multi).</summary>
        public List<string> Options { get; set; }
        /// <summary>Critério de IA.</summary>
        public string AiCriteria { get; set; }
        /// <summary>Instrução de IA por pergunta.</summary>
        public string AiInstruction { get; set; }
        /// <summary>Tolerância de IA.</summary>
        public string AiTolerance { get; set; }
        /// <summary>Confiança mínima para aprovar sem revisão humana.</summary>
        public double AiConfidence { get; set; } = 0.7;
        /// <summary>Exige confirmação humana quando a IA reprova?</summary>
        public bool RequireHumanConfirmation { get; set; } = true;
        /// <summary>Modo de captura de foto (camera ou galeria).</summary>
        public string PhotoCaptureMode { get; set; }

        /// <summary>Imagens de referência para a IA comparar (JSON de lista).</summary>
        public string ReferenceImages { get; set; }

        /// <summary>Pergunta da qual esta depende (bloqueio de fluxo).</summary>
        public string ConditionFieldKey { get; set; }

        /// <summary>Operador da regra de bloqueio.</summary>
        public string ConditionOperator { get; set; }

        /// <summary>Valor esperado na condição de bloqueio.</summary>
        public string ConditionValue { get; set; }
    }

    /// <summary>DTO de entrada para iniciar uma execução (gera o QR).</summary>
    public sealed class StartExecutionInput
    {
        /// <summary>Id do checklist.</summary>
        public long ChecklistId { get; set; }
        /// <summary>Local registrado na execução.</summary>
        public string Location { get; set; }

        /// <summary>Slot (liberação) escolhido no agenda de hoje.</summary>
        public long SlotId { get; set; }

        /// <summary>Latitude capturada no dispositivo para comparação com o local do checklist.</summary>
        public double? Latitude { get; set; }

        /// <summary>Longitude capturada no dispositivo para comparação com o local do checklist.</summary>
        public double? Longitude { get; set; }
    }

    /// <summary>DTO de entrada para finalizar uma execução.</summary>
    public sealed class CompleteExecutionInput
    {
        /// <summary>Respostas do executor.</summary>
        public List<AnswerInput> Answers { get; set; }

        /// <summary>Versao da execucao vista pelo cliente (concorrencia otimista). Se diferente do banco, a conclusao eh rejeitada com 409.</summary>
        public long? ExpectedVersion { get; set; }
    }

    /// <summary>DTO de resposta de uma pergunta.</summary>
    public sealed class AnswerInput
    {
        /// <summary>Id da pergunta.</summary>
        public long QuestionId { get; set; }
        /// <summary>Valor simples.</summary>
        public string Value { get; set; }
        /// <summary>Observações.</summary>
        public string Notes { get; set; }
        /// <summary>Sugestão da IA.</summary>
        public string AiSuggestion { get; set; }
        /// <summary>Feedback da IA.</summary>
        public string AiFeedback { get; set; }
        /// <summary>Id da evidência/mídia.</summary>
        public long EvidenceId { get; set; }

        /// <summary>Confianca estruturada da IA entre 0 e 1.</summary>
        public double? AiConfidence { get; set; }

        /// <summary>JSON de fatos extraidos pela IA.</summary>
        public string AiFactsJson { get; set; }

        /// <summary>Confirmacao humana do resultado quando necessaria.</summary>
        public bool ConfirmedByUser { get; set; }

        /// <summary>Resultado final vigente da resposta.</summary>
        public string FinalCompliance { get; set; }
        /// <summary>Resultado sugerido originalmente pela IA.</summary>
        public string AiSuggestedCompliance { get; set; }
        /// <summary>Justificativa curta da IA.</summary>
        public string AiShortReason { get; set; }
        /// <summary>Provider da IA usado.</summary>
        public string AiProvider { get; set; }
        /// <summary>Modelo da IA usado.</summary>
        public string AiModel { get; set; }

        /// <summary>Versao da resposta vista pelo cliente (concorrencia otimista por pergunta). Divergencia abre conflito.</summary>
        public long? ExpectedVersion { get; set; }
    }

    /// <summary>DTO de entrada de IA.</summary>
    public sealed class AiInput
    {
        /// <summary>Prompt.</summary>
        public string Prompt { get; set; }
        /// <summary>Contexto JSON.</summary>
        public string ContextJson { get; set; }
        /// <summary>Arquivo (para transcrição).</summary>
        public string FileName { get; set; }
    }

    /// <summary>DTO de entrada do Copiloto controlado de indicadores.</summary>
    public sealed class CopilotQueryInput
    {
        /// <summary>Pergunta em linguagem natural.</summary>
        public string Question { get; set; }

        /// <summary>Continua uma conversa existente quando informada.</summary>
        public long ConversationId { get; set; }

        /// <summary>Checklists logicos autorizados/selecionados.</summary>
        public List<string> ChecklistLogicalIds { get; set; }

        /// <summary>Inicio do periodo de consulta.</summary>
        public DateTime? PeriodStart { get; set; }

        /// <summary>Fim do periodo de consulta.</summary>
        public DateTime? PeriodEnd { get; set; }

        /// <summary>Executor informado pelo analista.</summary>
        public string Executor { get; set; }

        /// <summary>Status de execução informado pelo analista.</summary>
        public string Status { get; set; }
    }

    /// <summary>DTO de feedback de insight/validação do Copiloto.</summary>
    public sealed class CopilotFeedbackInput
    {
        /// <summary>Execução observada, quando existir.</summary>
        public long ExecutionId { get; set; }

        /// <summary>Pergunta observada, quando existir.</summary>
        public long QuestionId { get; set; }

        /// <summary>Insight/validação observado pelo usuário.</summary>
        public string InsightId { get; set; }

        /// <summary>Avaliação: useful, inaccurate, incomplete.</summary>
        public string Rating { get; set; }

        /// <summary>Observação livre.</summary>
        public string Reason { get; set; }
    }

    /// <summary>DTO de entrada para liberar checklist agendado.</summary>
    public sealed class ReleaseInput
    {
        /// <summary>Janela inicial.</summary>
        public DateTime? AvailableFrom { get; set; }
        /// <summary>Prazo final.</summary>
        public DateTime? DueAt { get; set; }
        /// <summary>Usuário atribuído.</summary>
        public string AssignedUser { get; set; }
        /// <summary>Grupo atribuído.</summary>
        public string AssignedGroup { get; set; }
    }

    /// <summary>DTO de entrada para registrar snapshot de relatório.</summary>
    public sealed class ReportSnapshotInput
    {
        /// <summary>Formato (pdf/html).</summary>
        public string Format { get; set; }
        /// <summary>Snapshot JSON.</summary>
        public string SnapshotJson { get; set; }
    }

    /// <summary>DTO de entrada de atribuicao/acesso de um checklist.</summary>
    public sealed class ChecklistAccessInput
    {
        /// <summary>Modo de acesso: public/authenticated/local/domain/usersFromGroups/specific/notAssigned.</summary>
        public string AccessMode { get; set; }

        /// <summary>Modo de atribuicao: all/users/groups/profiles.</summary>
        public string AssignmentMode { get; set; }

        /// <summary>Logins atribuidos (separados por virgula).</summary>
        public string AssignedUsers { get; set; }

        /// <summary>Grupos atribuidos.</summary>
        public string AssignedGroups { get; set; }

        /// <summary>Perfis atribuidos (separados por virgula, como salvo na atribuicao).</summary>
        public string AssignedProfiles { get; set; }
    }

    /// <summary>DTO de entrada para cancelar uma execução.</summary>
    public sealed class CancelExecutionInput
    {
        /// <summary>Código de motivo.</summary>
        public string ReasonCode { get; set; }
        /// <summary>Observações.</summary>
        public string Notes { get; set; }

        /// <summary>Define se os indicadores da execução devem ser ignorados nos relatórios.</summary>
        public bool? IgnoreIndicators { get; set; }
    }
}
