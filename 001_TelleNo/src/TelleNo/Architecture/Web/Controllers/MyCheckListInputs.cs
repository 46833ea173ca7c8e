using System;
using System.Collections.Generic;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Request body holding a single preference value.
    /// </summary>
    public sealed class PreferenceInput
    {
        public string Value { get; set; }
    }

    public sealed class ExcuseInput
    {
        public string Reason { get; set; }
    }

    public sealed class ProactiveFeedbackInput
    {
        public string Action { get; set; }
    }

    /// <summary>
    /// Request body for creating a corrective action, optionally linked to an execution, answer or
    /// workflow instance; zero ids mean no link.
    /// </summary>
    public sealed class ActionInput
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Priority { get; set; }
        public string AssignedUser { get; set; }
        public string AssignedGroup { get; set; }
        /// <summary>
        /// Null means the action has no due date.
        /// </summary>
        public DateTime? DueAt { get; set; }
        public long ExecutionId { get; set; }
        public long AnswerId { get; set; }
        public long WorkflowInstanceId { get; set; }
        public string Origin { get; set; }
        public string Severity { get; set; }
        /// <summary>
        /// Response time limit in minutes; zero when not given.
        /// </summary>
        public int SlaMinutes { get; set; }
        /// <summary>
        /// Evidence references carried as a raw JSON string.
        /// </summary>
        public string EvidenceRefsJson { get; set; }
    }

    /// <summary>
    /// Request body for an action raised directly from an execution answer.
    /// </summary>
    public sealed class ExecutionActionInput
    {
        public long ExecutionId { get; set; }
        public long AnswerId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Priority { get; set; }
        public DateTime? DueAt { get; set; }
    }

    /// <summary>
    /// Request body for changing an action's status with optional notes.
    /// </summary>
    public sealed class ActionStatusInput
    {
        public string Status { get; set; }
        public string Notes { get; set; }
    }

    public sealed class ActionCommentInput
    {
        public string Comment { get; set; }
    }

    /// <summary>
    /// Request body for saving a checklist draft with its questions; Id 0 creates a new one.
    /// </summary>
    public sealed class ChecklistInput
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool AiEnabled { get; set; }
        public bool ReportEnabled { get; set; }
        public string ReportPrompt { get; set; }
        public string ExecutionMode { get; set; }
        public string ScheduleType { get; set; }
        public int MaxPerDay { get; set; }
        public int MaxPerUserDay { get; set; }
        public int MinIntervalMinutes { get; set; }
        public string AllowedWeekdays { get; set; }
        public string WindowStart { get; set; }
        public string WindowEnd { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Timezone { get; set; }
        public int RecurrenceInterval { get; set; } = 1;
        public string AssignmentMode { get; set; }
        public string AccessMode { get; set; }
        public string AssignedUsers { get; set; }
        public string AssignedGroups { get; set; }
        public string AssignedProfiles { get; set; }
        public string Reminders { get; set; }
        public bool AllowParallelExecutions { get; set; }
        public int OverdueMinutes { get; set; }
        public bool RequireStartLocation { get; set; }
        public double? LocationLatitude { get; set; }
        public double? LocationLongitude { get; set; }
        public double LocationRadiusMeters { get; set; } = 500;
        public List<QuestionInput> Questions { get; set; }
    }

    /// <summary>
    /// One question of a checklist as the editor and the Excel import send it.
    /// </summary>
    public sealed class QuestionInput
    {
        public string FieldKey { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        public bool AiEnabled { get; set; }
        public string ExpectedValue { get; set; }
        public string ExpectedValueTo { get; set; }
        public string RuleOperator { get; set; }
        public string RuleConfigJson { get; set; }
        public List<string> Options { get; set; }
        public string AiCriteria { get; set; }
        public string AiInstruction { get; set; }
        public string AiTolerance { get; set; }
        public double AiConfidence { get; set; } = 0.7;
        public bool RequireHumanConfirmation { get; set; } = true;
        public string PhotoCaptureMode { get; set; }
        public string ReferenceImages { get; set; }
        public string ConditionFieldKey { get; set; }
        public string ConditionOperator { get; set; }
        public string ConditionValue { get; set; }
    }

    public sealed class ChecklistAccessInput
    {
        public string AccessMode { get; set; }
        public string AssignmentMode { get; set; }
        public string AssignedUsers { get; set; }
        public string AssignedGroups { get; set; }
        public string AssignedProfiles { get; set; }
    }

    /// <summary>
    /// Request body for starting a run; SlotId 0 means no schedule slot, and the coordinates are
    /// those the browser reported.
    /// </summary>
    public sealed class StartExecutionInput
    {
        public long ChecklistId { get; set; }
        public long SlotId { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Location { get; set; }
    }

    /// <summary>
    /// Request body for releasing an on-demand checklist; null dates mean now and a day later.
    /// </summary>
    public sealed class ReleaseInput
    {
        public DateTime? AvailableFrom { get; set; }
        public DateTime? DueAt { get; set; }
        public string AssignedUser { get; set; }
        public string AssignedGroup { get; set; }
    }

    /// <summary>
    /// One answer of a run, with its evidence and the AI verdict the client confirmed.
    /// </summary>
    public sealed class AnswerInput
    {
        public long QuestionId { get; set; }
        public string Value { get; set; }
        public string Notes { get; set; }
        public long? ExpectedVersion { get; set; }
        public long EvidenceId { get; set; }
        public string AiSuggestion { get; set; }
        public string AiFeedback { get; set; }
        public double? AiConfidence { get; set; }
        public string AiFactsJson { get; set; }
        public bool? ConfirmedByUser { get; set; }
        public string FinalCompliance { get; set; }
        public string AiSuggestedCompliance { get; set; }
        public string AiShortReason { get; set; }
        public string AiProvider { get; set; }
        public string AiModel { get; set; }
    }

    public sealed class CompleteExecutionInput
    {
        public long? ExpectedVersion { get; set; }
        public List<AnswerInput> Answers { get; set; }
    }

    /// <summary>
    /// Null IgnoreIndicators lets the reason decide whether the run leaves the indicators.
    /// </summary>
    public sealed class CancelExecutionInput
    {
        public string ReasonCode { get; set; }
        public string Notes { get; set; }
        public bool? IgnoreIndicators { get; set; }
    }

    public sealed class CopilotFeedbackInput
    {
        public long ExecutionId { get; set; }
        public long QuestionId { get; set; }
        public string InsightId { get; set; }
        public string Rating { get; set; }
        public string Reason { get; set; }
    }

    public sealed class ReportSnapshotInput
    {
        public string Format { get; set; }
        public string SnapshotJson { get; set; }
    }

    public sealed class AiInput
    {
        public string Prompt { get; set; }
        public string ContextJson { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// Request body of the administrative copilot; ConversationId 0 starts a new conversation.
    /// </summary>
    public sealed class CopilotQueryInput
    {
        public string Question { get; set; }
        public long ConversationId { get; set; }
        public DateTime? PeriodStart { get; set; }
        public DateTime? PeriodEnd { get; set; }
        public List<string> ChecklistLogicalIds { get; set; }
        public string Executor { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// Request body for an IoT device; Id 0 creates a new one.
    /// </summary>
    public sealed class IoTDeviceInput
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string LocationName { get; set; }
        public string CalibrationDate { get; set; }
        public string CalibrationDue { get; set; }
        public string CertificateMetadata { get; set; }
    }

    public sealed class IoTMetricInput
    {
        public string MetricKey { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public string Unit { get; set; }
        public int PollingIntervalSeconds { get; set; } = 60;
        public int StaleAfterSeconds { get; set; } = 300;
    }
}
