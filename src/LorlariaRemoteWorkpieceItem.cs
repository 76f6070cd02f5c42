/*
 * Holds the state of one workpiece in a remote batch: its identity, labels and instance counts,
 * derived from its upload group, plus a mutable status. The Mark methods move the status through
 * Queued, Solving, Importing and then Completed, Failed or Canceled, recording UTC timestamps
 * along the way. The elapsed properties measure between those timestamps, using the current time
 * while a phase is still open.
 */
using System;

namespace ModelingCommands
{
    internal sealed class LorlariaRemoteWorkpieceItem
    {
        internal LorlariaRemoteWorkpieceItem(
            int batchIndex,
            string stableWorkpieceId,
            LorlariaRemoteUploadPlanGroup uploadPlanGroup)
        {
            BatchIndex = batchIndex;
            StableWorkpieceId = stableWorkpieceId ?? string.Empty;
            UploadPlanGroup = uploadPlanGroup ?? throw new ArgumentNullException(nameof(uploadPlanGroup));
            SelectedWorkpiece = UploadPlanGroup.RepresentativeWorkpiece;
            // Falls back to a numbered label built from batchIndex when the representative has no
            // label.
            RepresentativeLabel = string.IsNullOrWhiteSpace(SelectedWorkpiece.Label)
                ? $"工件{batchIndex}"
                : SelectedWorkpiece.Label;
            // Instance counts are derived from the group: 3 source workpieces give 3 original, 1
            // uploaded and 2 duplicates, and the display label then gains a total-count suffix.
            // With no duplicates, the display label is the plain representative label.
            OriginalInstanceCount = Math.Max(1, UploadPlanGroup.OriginalInstanceCount);
            UploadedInstanceCount = 1;
            DuplicateCount = Math.Max(0, OriginalInstanceCount - UploadedInstanceCount);
            DisplayLabel = DuplicateCount > 0
                ? $"{RepresentativeLabel} (共{OriginalInstanceCount}件)"
                : RepresentativeLabel;
            Status = LorlariaRemoteBatchItemStatus.Queued;
            StatusMessage = "等待前序工件完成后开始。";
            FailureMessage = string.Empty;
        }

        internal int BatchIndex { get; }

        internal string StableWorkpieceId { get; }

        internal LorlariaSelectedWorkpiece SelectedWorkpiece { get; }

        internal LorlariaRemoteUploadPlanGroup UploadPlanGroup { get; }

        internal string RepresentativeLabel { get; }

        internal string DisplayLabel { get; }

        internal int OriginalInstanceCount { get; }

        internal int UploadedInstanceCount { get; }

        internal int DuplicateCount { get; }

        internal LorlariaRemoteBatchItemStatus Status { get; private set; }

        internal string StatusMessage { get; private set; }

        internal string FailureMessage { get; private set; }

        internal bool IsCanceled => Status == LorlariaRemoteBatchItemStatus.Canceled;

        /// <summary>
        /// Phase timestamps. A null start makes the matching elapsed value zero, and a null end
        /// measures up to the current time.
        /// </summary>
        private DateTime? RunStartedAtUtc { get; set; }

        private DateTime? SolveStartedAtUtc { get; set; }

        private DateTime? ImportStartedAtUtc { get; set; }

        private DateTime? FinishedAtUtc { get; set; }

        internal TimeSpan TotalElapsed => CalculateElapsed(RunStartedAtUtc, FinishedAtUtc);

        /// <summary>
        /// The solve phase ends at the import start if there is one, otherwise at the finish time,
        /// and otherwise it is still running.
        /// </summary>
        internal TimeSpan SolveElapsed => CalculateElapsed(SolveStartedAtUtc, ImportStartedAtUtc ?? FinishedAtUtc);

        internal TimeSpan ImportElapsed => CalculateElapsed(ImportStartedAtUtc, FinishedAtUtc);

        internal DateTime? StartedAtUtc => RunStartedAtUtc;

        internal DateTime? FinishedAtUtcValue => FinishedAtUtc;

        /// <summary>
        /// Uses ??= so a repeated call keeps the first start times. Import and finish times are
        /// cleared, so a re-solve reopens the timing.
        /// </summary>
        internal void MarkSolving(string statusMessage)
        {
            var now = DateTime.UtcNow;
            Status = LorlariaRemoteBatchItemStatus.Solving;
            FailureMessage = string.Empty;
            StatusMessage = string.IsNullOrWhiteSpace(statusMessage) ? "正在后台等待远端结果。" : statusMessage;
            RunStartedAtUtc ??= now;
            SolveStartedAtUtc ??= now;
            ImportStartedAtUtc = null;
            FinishedAtUtc = null;
        }

        /// <summary>
        /// Ignored unless the item is Solving; a blank message keeps the previous text.
        /// </summary>
        internal void UpdateSolveMessage(string statusMessage)
        {
            if (Status != LorlariaRemoteBatchItemStatus.Solving)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                StatusMessage = statusMessage;
            }
        }

        /// <summary>
        /// The import start is overwritten on every call, so import time counts from the latest
        /// call. Missing run and solve starts are filled with now.
        /// </summary>
        internal void MarkImporting(string statusMessage)
        {
            var now = DateTime.UtcNow;
            Status = LorlariaRemoteBatchItemStatus.Importing;
            StatusMessage = string.IsNullOrWhiteSpace(statusMessage) ? "正在将远端结果导入 Rhino。" : statusMessage;
            RunStartedAtUtc ??= now;
            SolveStartedAtUtc ??= now;
            ImportStartedAtUtc = now;
            FinishedAtUtc = null;
        }

        /// <summary>
        /// Fills any missing timestamps before finishing. An item completed without earlier Mark
        /// calls gets the same time for every timestamp, so every elapsed value is zero.
        /// </summary>
        internal void MarkCompleted(string statusMessage)
        {
            var now = DateTime.UtcNow;
            Status = LorlariaRemoteBatchItemStatus.Completed;
            FailureMessage = string.Empty;
            StatusMessage = string.IsNullOrWhiteSpace(statusMessage) ? "远端结果已导入 Rhino。" : statusMessage;
            RunStartedAtUtc ??= now;
            SolveStartedAtUtc ??= RunStartedAtUtc;
            ImportStartedAtUtc ??= now;
            FinishedAtUtc = now;
        }

        /// <summary>
        /// The import start is left as it was, so SolveElapsed ends at the import start if
        /// importing had begun and otherwise at the failure time.
        /// </summary>
        internal void MarkFailed(string failureMessage)
        {
            var now = DateTime.UtcNow;
            Status = LorlariaRemoteBatchItemStatus.Failed;
            FailureMessage = failureMessage ?? string.Empty;
            StatusMessage = string.Empty;
            RunStartedAtUtc ??= now;
            SolveStartedAtUtc ??= RunStartedAtUtc;
            FinishedAtUtc = now;
        }

        /// <summary>
        /// The status is not checked, so a running item can also be canceled. A finish time is
        /// recorded only if the run had started, which leaves a canceled queued item with zero
        /// elapsed time.
        /// </summary>
        internal void MarkCanceled(string message)
        {
            Status = LorlariaRemoteBatchItemStatus.Canceled;
            StatusMessage = string.IsNullOrWhiteSpace(message) ? "已取消。" : message;
            FailureMessage = string.Empty;
            if (RunStartedAtUtc != null)
            {
                FinishedAtUtc ??= DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns zero when there is no start time and measures to now when there is no end.
        /// Negative spans are clamped to zero; for example, a start of 10:00:05 and an end of
        /// 10:00:03 give zero.
        /// </summary>
        private static TimeSpan CalculateElapsed(DateTime? startUtc, DateTime? endUtc)
        {
            if (startUtc == null)
            {
                return TimeSpan.Zero;
            }

            var end = endUtc ?? DateTime.UtcNow;
            var elapsed = end - startUtc.Value;
            return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        }
    }
}
