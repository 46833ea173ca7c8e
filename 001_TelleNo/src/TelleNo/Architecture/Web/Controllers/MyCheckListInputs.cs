/*
 * Groups plain request-body types for preferences, excuses, feedback, actions with their status
 * and comments, and IoT devices and metrics. Each type only holds settable properties and neither
 * validates nor converts its values, so any checks happen wherever the values are read.
 */
using System;
using System.Collections.Generic;

namespace TelleNo.Architecture.Web.Controllers
{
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

    public sealed class ActionInput
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Priority { get; set; }
        public string AssignedUser { get; set; }
        public string AssignedGroup { get; set; }
        /// <summary>
        /// Nullable, so a request without a due date leaves this null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? DueAt { get; set; }
        /// <summary>
        /// These ids are non-nullable longs, so a body that omits them binds them as 0.
        /// </summary>
        public long ExecutionId { get; set; }
        public long AnswerId { get; set; }
        public long WorkflowInstanceId { get; set; }
        public string Origin { get; set; }
        public string Severity { get; set; }
        /// <summary>
        /// When the body omits it, binding leaves this at 0.
        /// </summary>
        public int SlaMinutes { get; set; }
        /// <summary>
        /// Carries raw JSON text as received; nothing here parses it.
        /// </summary>
        public string EvidenceRefsJson { get; set; }
    }

    public sealed class ExecutionActionInput
    {
        public long ExecutionId { get; set; }
        public long AnswerId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Priority { get; set; }
        public DateTime? DueAt { get; set; }
    }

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
    /// Request body for an IoT device; Id 0 creates a new one.
    /// </summary>
    public sealed class IoTDeviceInput
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string LocationName { get; set; }
        /// <summary>
        /// Calibration dates are kept as strings, so binding never fails on their format.
        /// </summary>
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
        /// <summary>
        /// These defaults apply only when the body omits the property; an explicit 0 stays 0.
        /// </summary>
        public int PollingIntervalSeconds { get; set; } = 60;
        public int StaleAfterSeconds { get; set; } = 300;
    }
}
