/*
 * Shows a floating, topmost Eto window with one row per batch workpiece, a summary line of status
 * counts and a stop button. The batch runner pushes state through RefreshAll, RefreshItem and the
 * MarkBatch methods, and polls CancelRequested to decide whether to continue. Rows are kept in a
 * dictionary keyed by stable workpiece id. A half-second UI timer redraws only rows that are
 * Solving or Importing, and it runs only while such a row exists. Stopping, whether by the button,
 * a per-row cancel or the user closing the window, cancels only queued items and leaves the
 * current workpiece running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace ModelingCommands
{
    internal sealed class LorlariaRemoteProgressDialog : FloatingForm
    {
        /// <summary>
        /// Guards only cancelRequested, so CancelRequested reads see the flag that RequestCancel
        /// sets.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Ids are compared ordinal and case-insensitive. With duplicate ids, both rows are added
        /// to the panel, but the later one replaces the earlier one in this map.
        /// </summary>
        private readonly Dictionary<string, LorlariaRemoteProgressRow> rowsByWorkpieceId;
        private readonly UITimer rowRefreshTimer;
        private readonly Label summaryLabel;
        private readonly Button stopButton;
        private bool cancelRequested;
        /// <summary>
        /// Set only by CloseSafe, so a close started by code is not mistaken for a user close that
        /// should cancel the batch.
        /// </summary>
        private bool closingFromCode;
        /// <summary>
        /// Mirrors the timer's running state, so Start and Stop are called only when the state
        /// actually changes.
        /// </summary>
        private bool rowRefreshTimerRunning;

        internal LorlariaRemoteProgressDialog(
            LorlariaRemoteFlavor flavor,
            IReadOnlyList<LorlariaRemoteWorkpieceItem> items)
        {
            rowsByWorkpieceId = new Dictionary<string, LorlariaRemoteProgressRow>(StringComparer.OrdinalIgnoreCase);

            if (flavor == null)
            {
                throw new ArgumentNullException(nameof(flavor));
            }

            Title = $"{flavor.CommandName} 批次进度";
            Resizable = true;
            WindowStyle = WindowStyle.Utility;
            ShowInTaskbar = false;
            Topmost = true;
            BackgroundColor = LorlariaRemoteUiPalette.WindowBackground;
            // Height is 104 plus 122 per item, clamped to the range 260 to 780. For example, 3
            // items give 470, null or 0 items give 104 and are raised to 260, and 6 items give 836
            // and are capped at 780.
            ClientSize = new Size(760, Math.Max(260, Math.Min(780, 104 + ((items?.Count ?? 0) * 122))));

            var rowsPanel = new DynamicLayout
            {
                DefaultSpacing = new Size(0, 12),
            };

            foreach (var item in items ?? Array.Empty<LorlariaRemoteWorkpieceItem>())
            {
                // Each row receives OnCancelItem, so a per-row cancel routes back here to update
                // the summary and button.
                var row = new LorlariaRemoteProgressRow(item, OnCancelItem);
                rowsByWorkpieceId[item.StableWorkpieceId] = row;
                rowsPanel.AddRow(row);
            }

            var titleLabel = new Label
            {
                Text = $"{flavor.CommandName} 批次进度",
                TextColor = LorlariaRemoteUiPalette.TextPrimary,
                Font = new Font(SystemFont.Bold, 14),
                TextAlignment = TextAlignment.Left,
            };

            summaryLabel = new Label
            {
                Text = BuildSummary(items ?? Array.Empty<LorlariaRemoteWorkpieceItem>()),
                TextColor = LorlariaRemoteUiPalette.TextSecondary,
                Font = new Font(SystemFont.Default, 11),
                TextAlignment = TextAlignment.Left,
            };

            stopButton = new Button
            {
                Text = "停止剩余工件",
            };
            // Stopping only sets the flag and cancels queued items. The running workpiece
            // continues until the runner checks CancelRequested.
            stopButton.Click += (_, _) => RequestCancel("已请求停止，当前工件完成后将终止剩余队列。");

            var rootLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(10, 10),
                Padding = new Padding(16, 14),
            };
            rootLayout.AddSeparateRow(titleLabel, null, stopButton);
            rootLayout.AddRow(summaryLabel);
            rootLayout.AddRow(new Scrollable
            {
                ExpandContentWidth = true,
                Border = BorderType.None,
                BackgroundColor = LorlariaRemoteUiPalette.WindowBackground,
                Content = rowsPanel,
            });

            Content = new Panel
            {
                BackgroundColor = LorlariaRemoteUiPalette.WindowBackground,
                Content = rootLayout,
            };

            rowRefreshTimer = new UITimer
            {
                Interval = 0.5,
            };
            rowRefreshTimer.Elapsed += (_, _) => RefreshActiveRows();

            // A user close counts as a stop request, while a close from CloseSafe returns early
            // and leaves the batch state alone.
            Closing += (_, e) =>
            {
                if (closingFromCode)
                {
                    return;
                }

                RequestCancel("窗口已关闭，当前工件完成后将终止剩余队列。");
            };

            // Stops the timer, so it no longer fires on a form that has closed.
            Closed += (_, _) =>
            {
                SetRowRefreshTimerEnabled(false);
            };

            // Starts the timer only if an item passed in is already Solving or Importing.
            UpdateTimerState();
        }

        internal bool CancelRequested
        {
            get
            {
                lock (gate)
                {
                    return cancelRequested;
                }
            }
        }

        /// <summary>
        /// Places the dialog 40 units right of the main window's left edge. Vertically it is offset
        /// by the larger of 40 and one eighth of the height difference; for example, a 1000 main
        /// window and a 470 dialog give 530 / 8 = 66.
        /// </summary>
        internal void ShowForDoc()
        {
            var owner = RhinoEtoApp.MainWindow;
            if (owner != null)
            {
                Owner = owner;
                var location = owner.Location;
                var mainSize = owner.Size;
                Location = new Point(location.X + 40, location.Y + Math.Max(40, (mainSize.Height - Height) / 8));
            }

            Show();
        }

        /// <summary>
        /// Redraws rows whose ids are known and ignores unknown items. The summary is rebuilt from
        /// the list that is passed in, not from the rows.
        /// </summary>
        internal void RefreshAll(IReadOnlyList<LorlariaRemoteWorkpieceItem> items)
        {
            if (IsDisposed)
            {
                return;
            }

            var statuses = items ?? Array.Empty<LorlariaRemoteWorkpieceItem>();
            foreach (var item in statuses)
            {
                if (rowsByWorkpieceId.TryGetValue(item.StableWorkpieceId, out var row))
                {
                    row.Refresh();
                }
            }

            summaryLabel.Text = BuildSummary(statuses);
            UpdateStopButtonState(statuses);
            UpdateTimerState();
        }

        /// <summary>
        /// Redraws a single row but recomputes the summary and stop-button state from the whole
        /// list, because the counts depend on every item.
        /// </summary>
        internal void RefreshItem(
            LorlariaRemoteWorkpieceItem item,
            IReadOnlyList<LorlariaRemoteWorkpieceItem> allItems)
        {
            if (IsDisposed || item == null)
            {
                return;
            }

            if (rowsByWorkpieceId.TryGetValue(item.StableWorkpieceId, out var row))
            {
                row.Refresh();
            }

            var statuses = allItems ?? Array.Empty<LorlariaRemoteWorkpieceItem>();
            summaryLabel.Text = BuildSummary(statuses);
            UpdateStopButtonState(statuses);
            UpdateTimerState();
        }

        /// <summary>
        /// Final refresh, then the timer is stopped and the stop button disabled. The window closes
        /// itself only if every item completed; otherwise it stays open so the failures and cancels
        /// remain visible.
        /// </summary>
        internal void MarkBatchCompleted(IReadOnlyList<LorlariaRemoteWorkpieceItem> items)
        {
            if (IsDisposed)
            {
                return;
            }

            RefreshAll(items);
            SetRowRefreshTimerEnabled(false);
            stopButton.Enabled = false;

            if (ShouldAutoCloseOnSuccess(items))
            {
                CloseSafe();
            }
        }

        /// <summary>
        /// Same as the completed path but never closes automatically, so the final statuses stay on
        /// screen.
        /// </summary>
        internal void MarkBatchFailed(IReadOnlyList<LorlariaRemoteWorkpieceItem> items)
        {
            if (IsDisposed)
            {
                return;
            }

            RefreshAll(items);
            SetRowRefreshTimerEnabled(false);
            stopButton.Enabled = false;
        }

        /// <summary>
        /// Only Queued rows are marked canceled; Solving and Importing items keep their status. The
        /// summary text is replaced by the message until the next refresh rebuilds the counts.
        /// </summary>
        private void RequestCancel(string summaryMessage)
        {
            lock (gate)
            {
                cancelRequested = true;
            }

            foreach (var row in rowsByWorkpieceId.Values)
            {
                if (row.Item.Status == LorlariaRemoteBatchItemStatus.Queued)
                {
                    row.Item.MarkCanceled("已收到停止请求，等待中的工件不会再发起远端求解。");
                    row.Refresh();
                }
            }

            summaryLabel.Text = string.IsNullOrWhiteSpace(summaryMessage)
                ? "已请求停止，当前工件完成后将终止剩余队列。"
                : summaryMessage;
            stopButton.Enabled = false;
            UpdateTimerState();
        }

        /// <summary>
        /// The Count &gt; 0 check is needed because All returns true on an empty list, which would
        /// otherwise close an empty batch.
        /// </summary>
        private static bool ShouldAutoCloseOnSuccess(IReadOnlyList<LorlariaRemoteWorkpieceItem> items)
        {
            var statuses = items ?? Array.Empty<LorlariaRemoteWorkpieceItem>();
            return statuses.Count > 0 && statuses.All(x => x != null && x.Status == LorlariaRemoteBatchItemStatus.Completed);
        }

        /// <summary>
        /// Timer tick. It redraws the active rows and stops the timer once none remain, so an idle
        /// dialog does no periodic work.
        /// </summary>
        private void RefreshActiveRows()
        {
            if (IsDisposed)
            {
                return;
            }

            var anyActive = false;
            foreach (var row in rowsByWorkpieceId.Values)
            {
                if (row.Item.Status == LorlariaRemoteBatchItemStatus.Solving
                    || row.Item.Status == LorlariaRemoteBatchItemStatus.Importing)
                {
                    anyActive = true;
                    row.Refresh();
                }
            }

            if (!anyActive)
            {
                SetRowRefreshTimerEnabled(false);
            }
        }

        private void UpdateTimerState()
        {
            // The timer runs only while some row's item is Solving or Importing.
            var anyActive = rowsByWorkpieceId.Values.Any(x =>
                x.Item.Status == LorlariaRemoteBatchItemStatus.Solving
                || x.Item.Status == LorlariaRemoteBatchItemStatus.Importing);
            SetRowRefreshTimerEnabled(anyActive);
        }

        /// <summary>
        /// Idempotent in both directions: repeated enables or disables do nothing, thanks to
        /// rowRefreshTimerRunning.
        /// </summary>
        private void SetRowRefreshTimerEnabled(bool enabled)
        {
            if (enabled)
            {
                if (rowRefreshTimerRunning)
                {
                    return;
                }

                rowRefreshTimer.Start();
                rowRefreshTimerRunning = true;
                return;
            }

            if (!rowRefreshTimerRunning)
            {
                return;
            }

            rowRefreshTimer.Stop();
            rowRefreshTimerRunning = false;
        }

        /// <summary>
        /// Once a stop has been requested, the button stays disabled. Otherwise it is enabled while
        /// anything is queued or in progress.
        /// </summary>
        private void UpdateStopButtonState(IReadOnlyList<LorlariaRemoteWorkpieceItem> items)
        {
            if (CancelRequested)
            {
                stopButton.Enabled = false;
                return;
            }

            var hasQueuedItems = (items ?? Array.Empty<LorlariaRemoteWorkpieceItem>())
                .Any(x => x != null && x.Status == LorlariaRemoteBatchItemStatus.Queued);
            var hasActiveItem = (items ?? Array.Empty<LorlariaRemoteWorkpieceItem>()).Any(x =>
                x != null
                && (x.Status == LorlariaRemoteBatchItemStatus.Solving
                    || x.Status == LorlariaRemoteBatchItemStatus.Importing));
            stopButton.Enabled = hasQueuedItems || hasActiveItem;
        }

        /// <summary>
        /// Only a Queued item can be removed; a running or finished item is left unchanged. The
        /// full list is rebuilt from the rows so the summary covers every item.
        /// </summary>
        private void OnCancelItem(LorlariaRemoteWorkpieceItem item)
        {
            if (item == null || item.Status != LorlariaRemoteBatchItemStatus.Queued)
            {
                return;
            }

            item.MarkCanceled("已从队列移除，不会发起远端求解。");
            RefreshItem(item, rowsByWorkpieceId.Values.Select(x => x.Item).ToList());
        }

        /// <summary>
        /// The flag must be set before Close so that the Closing handler skips RequestCancel.
        /// </summary>
        private void CloseSafe()
        {
            if (IsDisposed)
            {
                return;
            }

            closingFromCode = true;
            Close();
        }

        /// <summary>
        /// The original count is the sum of each item's OriginalInstanceCount, and the uploaded
        /// count is the number of items. For example, two items that group 3 and 1 workpieces give
        /// 4 original and 2 uploaded. Numbers are formatted with the invariant culture.
        /// </summary>
        private static string BuildSummary(IReadOnlyList<LorlariaRemoteWorkpieceItem> items)
        {
            var statuses = items ?? Array.Empty<LorlariaRemoteWorkpieceItem>();
            var sourceInstances = statuses.Sum(x => x?.OriginalInstanceCount ?? 0);
            var uploadedInstances = statuses.Count;
            var queued = statuses.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Queued);
            var solving = statuses.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Solving);
            var importing = statuses.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Importing);
            var completed = statuses.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Completed);
            var failed = statuses.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Failed);
            var canceled = statuses.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Canceled);
            return string.Format(
                CultureInfo.InvariantCulture,
                "原始 {0} 件 · 上传 {1} 件 · 排队 {2} · 远端处理中 {3} · 导入中 {4} · 完成 {5} · 失败 {6} · 取消 {7}",
                sourceInstances,
                uploadedInstances,
                queued,
                solving,
                importing,
                completed,
                failed,
                canceled);
        }
    }
}
